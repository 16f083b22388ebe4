using Microsoft.EntityFrameworkCore;
using Abp.Domain.Entities;
using Abp.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Repositories;

namespace quadavan.EntityFrameworkCore.Repositories;

/// <summary>
/// Base class for custom repositories of the application.
/// </summary>
/// <typeparam name="TEntity">Entity type</typeparam>
/// <typeparam name="TPrimaryKey">Primary key type of the entity</typeparam>
public abstract class quadavanRepositoryBase<TEntity, TPrimaryKey> : EfCoreRepositoryBase<quadavanDbContext, TEntity, TPrimaryKey>
    where TEntity : class, IEntity<TPrimaryKey>
{
    /// <summary>
    /// Custom repositories derive from this so they receive the application's context through ABP's
    /// provider, which resolves it for the current unit of work.
    /// </summary>
    protected quadavanRepositoryBase(IDbContextProvider<quadavanDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }
}
