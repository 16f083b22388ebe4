// Stand-in for the Abp.EntityFrameworkCore package (not served here): ABP's IRepository stored and queried through the unit of work's EF Core DbContext.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Repositories
{
    /// <summary>
    /// Unlike ABP's class, this stub does not implement ISupportsExplicitLoading or
    /// IRepositoryWithDbContext, so EnsureCollectionLoaded, EnsurePropertyLoaded and reaching the
    /// context through IRepositoryWithDbContext are not available on these repositories.
    /// </summary>
    public class EfCoreRepositoryBase<TDbContext, TEntity, TPrimaryKey> : AbpRepositoryBase<TEntity, TPrimaryKey>
        where TEntity : class, IEntity<TPrimaryKey>
        where TDbContext : DbContext
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public EfCoreRepositoryBase(IDbContextProvider<TDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        /// <summary>The DbContext of the current unit of work.</summary>
        public virtual TDbContext GetContext()
        {
            return _dbContextProvider.GetDbContext(MultiTenancySide);
        }

        public virtual Task<TDbContext> GetContextAsync()
        {
            return _dbContextProvider.GetDbContextAsync(MultiTenancySide);
        }

        public virtual DbSet<TEntity> GetTable()
        {
            return GetContext().Set<TEntity>();
        }

        public virtual async Task<DbSet<TEntity>> GetTableAsync()
        {
            return (await GetContextAsync()).Set<TEntity>();
        }

        public override IQueryable<TEntity> GetAll()
        {
            return GetTable();
        }

        public override async Task<IQueryable<TEntity>> GetAllAsync()
        {
            return await GetTableAsync();
        }

        public override IQueryable<TEntity> GetAllIncluding(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            return Including(GetAll(), propertySelectors);
        }

        public override async Task<IQueryable<TEntity>> GetAllIncludingAsync(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            return Including(await GetAllAsync(), propertySelectors);
        }

        private static IQueryable<TEntity> Including(IQueryable<TEntity> query, Expression<Func<TEntity, object>>[] propertySelectors)
        {
            if (propertySelectors != null)
            {
                foreach (var propertySelector in propertySelectors)
                {
                    query = query.Include(propertySelector);
                }
            }

            return query;
        }

        public override async Task<List<TEntity>> GetAllListAsync()
        {
            return await (await GetAllAsync()).ToListAsync(CancellationTokenProvider.Token);
        }

        public override async Task<List<TEntity>> GetAllListAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetAllAsync()).Where(predicate).ToListAsync(CancellationTokenProvider.Token);
        }

        public override async Task<TEntity> GetAsync(TPrimaryKey id)
        {
            var entity = await FirstOrDefaultAsync(id);
            if (entity == null)
            {
                throw new EntityNotFoundException(typeof(TEntity), id);
            }

            return entity;
        }

        public override async Task<TEntity> SingleAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetAllAsync()).SingleAsync(predicate, CancellationTokenProvider.Token);
        }

        public override async Task<TEntity> FirstOrDefaultAsync(TPrimaryKey id)
        {
            return await (await GetAllAsync()).FirstOrDefaultAsync(CreateEqualityExpressionForId(id), CancellationTokenProvider.Token);
        }

        public override async Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetAllAsync()).FirstOrDefaultAsync(predicate, CancellationTokenProvider.Token);
        }

        public override TEntity Insert(TEntity entity)
        {
            return GetTable().Add(entity).Entity;
        }

        public override async Task<TEntity> InsertAsync(TEntity entity)
        {
            return (await (await GetTableAsync()).AddAsync(entity, CancellationTokenProvider.Token)).Entity;
        }

        /// <summary>Saves at once when the key is made by the database, so the new id can be returned.</summary>
        public override TPrimaryKey InsertAndGetId(TEntity entity)
        {
            entity = Insert(entity);
            if (entity.IsTransient())
            {
                GetContext().SaveChanges();
            }

            return entity.Id;
        }

        public override async Task<TPrimaryKey> InsertAndGetIdAsync(TEntity entity)
        {
            entity = await InsertAsync(entity);
            if (entity.IsTransient())
            {
                await (await GetContextAsync()).SaveChangesAsync(CancellationTokenProvider.Token);
            }

            return entity.Id;
        }

        public override TPrimaryKey InsertOrUpdateAndGetId(TEntity entity)
        {
            entity = InsertOrUpdate(entity);
            if (entity.IsTransient())
            {
                GetContext().SaveChanges();
            }

            return entity.Id;
        }

        public override async Task<TPrimaryKey> InsertOrUpdateAndGetIdAsync(TEntity entity)
        {
            entity = await InsertOrUpdateAsync(entity);
            if (entity.IsTransient())
            {
                await (await GetContextAsync()).SaveChangesAsync(CancellationTokenProvider.Token);
            }

            return entity.Id;
        }

        public override TEntity Update(TEntity entity)
        {
            var context = GetContext();
            AttachIfNot(context, entity);
            context.Entry(entity).State = EntityState.Modified;
            return entity;
        }

        public override async Task<TEntity> UpdateAsync(TEntity entity)
        {
            var context = await GetContextAsync();
            AttachIfNot(context, entity);
            context.Entry(entity).State = EntityState.Modified;
            return entity;
        }

        public override void Delete(TEntity entity)
        {
            var context = GetContext();
            AttachIfNot(context, entity);
            context.Set<TEntity>().Remove(entity);
        }

        public override async Task DeleteAsync(TEntity entity)
        {
            var context = await GetContextAsync();
            AttachIfNot(context, entity);
            context.Set<TEntity>().Remove(entity);
        }

        public override void Delete(TPrimaryKey id)
        {
            var entity = GetFromChangeTrackerOrNull(GetContext(), id) ?? FirstOrDefault(id);
            if (entity != null)
            {
                Delete(entity);
            }
        }

        public override async Task DeleteAsync(TPrimaryKey id)
        {
            var entity = GetFromChangeTrackerOrNull(await GetContextAsync(), id) ?? await FirstOrDefaultAsync(id);
            if (entity != null)
            {
                await DeleteAsync(entity);
            }
        }

        public override async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            foreach (var entity in await (await GetAllAsync()).Where(predicate).ToListAsync(CancellationTokenProvider.Token))
            {
                await DeleteAsync(entity);
            }
        }

        public override async Task<int> CountAsync()
        {
            return await (await GetAllAsync()).CountAsync(CancellationTokenProvider.Token);
        }

        public override async Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetAllAsync()).CountAsync(predicate, CancellationTokenProvider.Token);
        }

        public override async Task<long> LongCountAsync()
        {
            return await (await GetAllAsync()).LongCountAsync(CancellationTokenProvider.Token);
        }

        public override async Task<long> LongCountAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetAllAsync()).LongCountAsync(predicate, CancellationTokenProvider.Token);
        }

        protected virtual void AttachIfNot(DbContext context, TEntity entity)
        {
            var entry = context.ChangeTracker.Entries<TEntity>().FirstOrDefault(e => e.Entity == entity);
            if (entry == null)
            {
                context.Set<TEntity>().Attach(entity);
            }
        }

        private static TEntity GetFromChangeTrackerOrNull(DbContext context, TPrimaryKey id)
        {
            return context.ChangeTracker.Entries<TEntity>()
                .Select(e => e.Entity)
                .FirstOrDefault(e => EqualityComparer<TPrimaryKey>.Default.Equals(e.Id, id));
        }
    }

    public class EfCoreRepositoryBase<TDbContext, TEntity> : EfCoreRepositoryBase<TDbContext, TEntity, int>, IRepository<TEntity>
        where TEntity : class, IEntity<int>
        where TDbContext : DbContext
    {
        public EfCoreRepositoryBase(IDbContextProvider<TDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
        }
    }
}
