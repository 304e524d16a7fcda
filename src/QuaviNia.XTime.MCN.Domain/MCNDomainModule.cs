using Volo.Abp.Modularity;

namespace QuaviNia.XTime.MCN
{
    public class MCNDomainModule : AbpModule
    {
    }
}

namespace QuaviNia.XTime.MCN.Localization
{
    /// <summary>The localization resource of the MCN module.</summary>
    public class MCNResource
    {
    }
}
