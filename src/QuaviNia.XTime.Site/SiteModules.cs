/*
 * Declares the site's empty ABP modules and the enums used for codes and invitation links; each
 * enum has one member, worth 0.
 */
using Volo.Abp.Modularity;

namespace QuaviNia.XTime.Site
{
    public class SiteApplicationContractsModule : AbpModule
    {
    }

    public class SiteApplicationModule : AbpModule
    {
    }
}

namespace QuaviNia.XTime.Site.Enum
{
    public static class MysteryCode
    {
        public enum MysteryCodeType
        {
            MCNStudent = 0
        }
    }

    public static class User
    {
        public enum UserRelationshipStatus
        {
            Normal = 0
        }
    }
}
