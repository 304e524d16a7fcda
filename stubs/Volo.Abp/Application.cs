// Stand-in for ABP (Volo.Abp.Application, .Ddd.Domain, .Uow, .Guids, .Users, .MultiTenancy, .Linq), written for this
// project: the application-service base and the framework services its members hand on to.
using System.Linq.Expressions;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;

namespace Volo.Abp
{
    /// <summary>A rule of the business was broken; the caller gets the code and the message.</summary>
    public class BusinessException(string code = null, string message = null) : Exception(message ?? code)
    {
        public string Code { get; } = code;
    }
}

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule
    {
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService
    {
    }

    public abstract class ApplicationService : IApplicationService, IHasLazyServiceProvider
    {
        public IServiceProvider LazyServiceProvider { get; set; }

        protected Type LocalizationResource { get; set; }

        protected Type ObjectMapperContext { get; set; }

        protected IObjectMapper ObjectMapper => LazyServiceProvider.GetRequiredService<IObjectMapper>();

        protected ICurrentUser CurrentUser => LazyServiceProvider.GetRequiredService<ICurrentUser>();

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.GetRequiredService<ICurrentTenant>();

        protected IGuidGenerator GuidGenerator => LazyServiceProvider.GetRequiredService<IGuidGenerator>();

        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.GetRequiredService<IAsyncQueryableExecuter>();

        /// <summary>
        /// Throws if no ILoggerFactory is registered, whereas ABP falls back to a null logger.
        /// </summary>
        protected ILogger Logger => LazyServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName);
    }
}

namespace Volo.Abp.Domain.Services
{
    public abstract class DomainService : IHasLazyServiceProvider
    {
        public IServiceProvider LazyServiceProvider { get; set; }

        protected IGuidGenerator GuidGenerator => LazyServiceProvider.GetRequiredService<IGuidGenerator>();
    }
}

namespace Volo.Abp.Application.Dtos
{
    public interface IPagedResultRequest
    {
        int SkipCount { get; }

        int MaxResultCount { get; }
    }

    /// <summary>
    /// Unlike ABP's class, this one has no Sorting property and does not check MaxResultCount
    /// against a maximum.
    /// </summary>
    public class PagedAndSortedResultRequestDto : IPagedResultRequest
    {
        public int SkipCount { get; set; }

        public int MaxResultCount { get; set; } = 10;
    }

    public class PagedResultDto<T>
    {
        public PagedResultDto()
        {
        }

        public PagedResultDto(long totalCount, IReadOnlyList<T> items)
        {
            TotalCount = totalCount;
            Items = items;
        }

        public IReadOnlyList<T> Items { get; set; } = new List<T>();

        public long TotalCount { get; set; }
    }
}

namespace Volo.Abp.Uow
{
    /// <summary>Every app-service call is a unit of work (see the MVC filter); the attribute marks it as in ABP.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class UnitOfWorkAttribute : Attribute
    {
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class GuidGenerator : IGuidGenerator
    {
        /// <summary>
        /// Gives random GUIDs, whereas ABP registers a sequential generator by default.
        /// </summary>
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
    }

    /// <summary>The signed-in user of the current HTTP request.</summary>
    public class CurrentUser(IHttpContextAccessor httpContextAccessor) : ICurrentUser
    {
        public Guid? Id => Guid.TryParse(httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }
    }

    /// <summary>Single tenant: the host.</summary>
    public class CurrentTenant : ICurrentTenant
    {
        /// <summary>
        /// Always reports the host, whereas ABP resolves the tenant from the request.
        /// </summary>
        public Guid? Id => null;
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable);

        Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate);

        Task<T> FirstAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate);
    }

    public class EfCoreAsyncQueryableExecuter : IAsyncQueryableExecuter
    {
        public Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable) => EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(queryable);

        public Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate) => EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(queryable, predicate);

        public Task<T> FirstAsync<T>(IQueryable<T> queryable, Expression<Func<T, bool>> predicate) => EntityFrameworkQueryableExtensions.FirstAsync(queryable, predicate);
    }
}

namespace System.Linq
{
    public static class AbpQueryableExtensions
    {
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
        {
            return condition ? query.Where(predicate) : query;
        }

        public static IEnumerable<T> WhereIf<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate)
        {
            return condition ? source.Where(predicate) : source;
        }

        public static IQueryable<T> PageBy<T>(this IQueryable<T> query, IPagedResultRequest pagedResultRequest)
        {
            return query.Skip(pagedResultRequest.SkipCount).Take(pagedResultRequest.MaxResultCount);
        }
    }
}
