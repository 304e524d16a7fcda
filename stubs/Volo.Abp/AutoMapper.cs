// Stand-in for ABP (Volo.Abp.AutoMapper, Volo.Abp.ObjectMapping), written for this project: object mapping handed
// on to AutoMapper with the profiles of the modules' assemblies.
using System.Reflection;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperModule : AbpModule
    {
    }

    public class AbpAutoMapperOptions
    {
        public List<Assembly> Assemblies { get; } = new();

        public bool Validate { get; private set; }

        public void AddMaps<TModule>(bool validate = false)
        {
            Assemblies.Add(typeof(TModule).Assembly);
            // If any caller passes validate as true, the whole configuration is checked, whereas
            // ABP checks only the profiles of the modules that asked for it.
            Validate |= validate;
        }
    }

    public class AutoMapperObjectMapper(IMapper mapper) : IObjectMapper
    {
        public TDestination Map<TSource, TDestination>(TSource source) => mapper.Map<TSource, TDestination>(source);
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAutoMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
        {
            return services.AddSingleton<IObjectMapper>(sp =>
            {
                var options = sp.GetRequiredService<IOptions<AbpAutoMapperOptions>>().Value;
                var configuration = new MapperConfiguration(x => x.AddMaps(options.Assemblies));
                if (options.Validate)
                {
                    configuration.AssertConfigurationIsValid();
                }
                return new AutoMapperObjectMapper(configuration.CreateMapper());
            });
        }
    }
}
