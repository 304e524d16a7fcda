/*
 * Base class for services that take localized text from MCNResource and map objects with the
 * mapper registered for MCNApplicationModule.
 */
using QuaviNia.XTime.MCN.Localization;
using Volo.Abp.Application.Services;

namespace QuaviNia.XTime.MCN;

public abstract class MCNAppService : ApplicationService
{
    protected MCNAppService()
    {
        LocalizationResource = typeof(MCNResource);
        ObjectMapperContext = typeof(MCNApplicationModule);
    }
}
