/*
 * Binds the ABP Entity Framework Core repository for OpenIddict authorizations to
 * quadavanDbContext; the constructor only forwards the context provider and unit-of-work manager
 * to the base.
 */
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.OpenIddict.EntityFrameworkCore.Authorizations;
using quadavan.EntityFrameworkCore;

namespace quadavan.OpenIddict.Authorizations
{
    public class OpenIddictAuthorizationRepository : EfCoreOpenIddictAuthorizationRepository<quadavanDbContext>
    {
        public OpenIddictAuthorizationRepository(IDbContextProvider<quadavanDbContext> dbContextProvider, IUnitOfWorkManager unitOfWorkManager) : base(dbContextProvider, unitOfWorkManager)
        {
        }
    }
}
