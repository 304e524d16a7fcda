// Stand-in for ABP (Volo.Abp.Modularity), written for this project: modules, [DependsOn] and the start
// that runs each module's ConfigureServices once and registers the services of the modules' assemblies.
using System.Reflection;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Volo.Abp.Modularity
{
    /// <summary>
    /// Builds services from a startup module: DependsOn modules go ahead of their dependents and
    /// each appears once, every module's ConfigureServices runs in that order, then the modules'
    /// assemblies are scanned for lazy-provider services and repositories.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DependsOnAttribute(params Type[] dependedTypes) : Attribute
    {
        public Type[] DependedTypes { get; } = dependedTypes;
    }

    public class ServiceConfigurationContext(IServiceCollection services)
    {
        public IServiceCollection Services { get; } = services;
    }

    public abstract class AbpModule
    {
        internal ServiceConfigurationContext Context { get; set; }

        public virtual void ConfigureServices(ServiceConfigurationContext context)
        {
        }

        protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
        {
            Context.Services.Configure(configureOptions);
        }
    }
}

namespace Volo.Abp.DependencyInjection
{
    /// <summary>Services whose framework properties (ObjectMapper, CurrentUser, ...) are resolved on use.</summary>
    public interface IHasLazyServiceProvider
    {
        IServiceProvider LazyServiceProvider { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpApplicationServiceCollectionExtensions
    {
        public static IServiceCollection AddApplication<TStartupModule>(this IServiceCollection services) where TStartupModule : AbpModule
        {
            services.AddHttpContextAccessor();
            services.AddTransient<ICurrentUser, CurrentUser>();
            services.AddTransient<ICurrentTenant, CurrentTenant>();
            services.AddTransient<IGuidGenerator, GuidGenerator>();
            services.AddTransient<IAsyncQueryableExecuter, EfCoreAsyncQueryableExecuter>();
            services.AddTransient(typeof(IDistributedCache<>), typeof(DistributedCache<>));

            var moduleTypes = new List<Type>();
            AddWithDependencies(typeof(TStartupModule), moduleTypes);
            foreach (var moduleType in moduleTypes)
            {
                var module = (AbpModule)Activator.CreateInstance(moduleType);
                module.Context = new ServiceConfigurationContext(services);
                module.ConfigureServices(module.Context);
            }
            foreach (var assembly in moduleTypes.Select(x => x.Assembly).Distinct())
            {
                RegisterConventionalServices(services, assembly);
            }
            return services;
        }

        private static void AddWithDependencies(Type moduleType, List<Type> moduleTypes)
        {
            if (moduleTypes.Contains(moduleType))
            {
                return;
            }
            foreach (var dependency in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(x => x.DependedTypes))
            {
                AddWithDependencies(dependency, moduleTypes);
            }
            moduleTypes.Add(moduleType);
        }

        // App services and domain services get their lazy service provider; repositories are plain.
        private static void RegisterConventionalServices(IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(x => x.IsClass && !x.IsAbstract && !x.ContainsGenericParameters))
            {
                var interfaces = type.GetInterfaces();
                if (typeof(IHasLazyServiceProvider).IsAssignableFrom(type))
                {
                    services.AddTransient(type, sp =>
                    {
                        var service = (IHasLazyServiceProvider)ActivatorUtilities.CreateInstance(sp, type);
                        service.LazyServiceProvider = sp;
                        return service;
                    });
                }
                else if (interfaces.Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IRepository<,>)))
                {
                    services.AddTransient(type);
                }
                else
                {
                    // Other classes are skipped, whereas ABP also registers classes by its
                    // conventions such as ITransientDependency.
                    continue;
                }
                foreach (var serviceInterface in interfaces.Where(x => x != typeof(IHasLazyServiceProvider)))
                {
                    services.AddTransient(serviceInterface, sp => sp.GetRequiredService(type));
                }
            }
        }
    }
}
