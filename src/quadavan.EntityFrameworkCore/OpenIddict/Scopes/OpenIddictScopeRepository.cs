/*
 * Binds the ABP Entity Framework Core repository for OpenIddict scopes to quadavanDbContext,
 * forwarding the context provider and unit-of-work manager to the base class.
 */
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.OpenIddict.EntityFrameworkCore.Scopes;
using quadavan.EntityFrameworkCore;

namespace quadavan.OpenIddict.Scopes
{
    public class OpenIddictScopeRepository : EfCoreOpenIddictScopeRepository<quadavanDbContext>
    {
        public OpenIddictScopeRepository(IDbContextProvider<quadavanDbContext> dbContextProvider, IUnitOfWorkManager unitOfWorkManager) : base(dbContextProvider, unitOfWorkManager)
        {
        }
    }
}
