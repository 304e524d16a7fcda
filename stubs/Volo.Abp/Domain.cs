// Stand-in for ABP (Volo.Abp.Ddd.Domain, Volo.Abp.EntityFrameworkCore), written for this project: entity base
// classes and repositories over EF Core. Changes are saved by the unit of work, or at once with autoSave.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Users;

namespace Volo.Abp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        public virtual TKey Id { get; set; }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    /// <summary>
    /// Lacks ABP's ExtraProperties and ConcurrencyStamp, so no concurrency check happens on update.
    /// </summary>
    public abstract class CreationAuditedAggregateRoot<TKey> : Volo.Abp.Domain.Entities.Entity<TKey>
    {
        public virtual DateTime CreationTime { get; set; }

        public virtual Guid? CreatorId { get; set; }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : class
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();

        Task<TEntity> FindAsync(TKey id);

        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);

        Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);

        Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate);

        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);

        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);

        Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false);

        Task DeleteAsync(TKey id, bool autoSave = false);
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreRepository<TDbContext, TEntity, TKey>(TDbContext dbContext, ICurrentUser currentUser) : IRepository<TEntity, TKey>
        where TDbContext : DbContext
        where TEntity : class
    {
        protected TDbContext DbContext { get; } = dbContext;

        protected DbSet<TEntity> DbSet => DbContext.Set<TEntity>();

        public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbSet);

        /// <summary>Finds by key, also among the entities added in this unit of work and not saved yet.</summary>
        public async Task<TEntity> FindAsync(TKey id) => await DbSet.FindAsync(id);

        public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate) => DbSet.Where(predicate).ToListAsync();

        public Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate) => DbSet.FirstOrDefaultAsync(predicate);

        public Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate) => DbSet.CountAsync(predicate);

        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
        {
            // CreationTime and CreatorId are overwritten on every insert. ABP sets them only when
            // they are unset and also fills an empty Guid key, which this stub leaves to the
            // caller.
            if (entity is CreationAuditedAggregateRoot<TKey> audited)
            {
                audited.CreationTime = DateTime.Now;
                audited.CreatorId = currentUser.Id;
            }
            DbSet.Add(entity);
            await SaveAsync(autoSave);
            return entity;
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
        {
            DbSet.Update(entity);
            await SaveAsync(autoSave);
            return entity;
        }

        public async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false)
        {
            DbSet.RemoveRange(await DbSet.Where(predicate).ToListAsync());
            await SaveAsync(autoSave);
        }

        public async Task DeleteAsync(TKey id, bool autoSave = false)
        {
            var entity = await DbSet.FindAsync(id);
            if (entity != null)
            {
                DbSet.Remove(entity);
            }
            await SaveAsync(autoSave);
        }

        private Task SaveAsync(bool autoSave) => autoSave ? DbContext.SaveChangesAsync() : Task.CompletedTask;
    }
}
