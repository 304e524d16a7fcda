/*
 * Wires the application layer into ABP. The dependency list loads the domain, contracts, identity
 * and site modules first. ConfigureServices then registers an object mapper keyed to this module
 * and adds every Profile in this assembly, including both mapping profiles, with validation turned
 * off.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;
using QuaviNia.XTime.Site;

namespace QuaviNia.XTime.MCN;

[DependsOn(
    typeof(MCNDomainModule),
    typeof(MCNApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(Volo.Abp.Identity.AbpIdentityDomainModule),
    typeof(Volo.Abp.Identity.AbpIdentityApplicationContractsModule),
    typeof(SiteApplicationContractsModule),
    typeof(SiteApplicationModule))]
public class MCNApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<MCNApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            options.AddMaps<MCNApplicationModule>(validate: false);
        });
    }
}
