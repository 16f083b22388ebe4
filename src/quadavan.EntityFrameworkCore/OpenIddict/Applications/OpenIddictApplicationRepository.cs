/*
 * Binds the ABP Entity Framework Core repository for OpenIddict applications to quadavanDbContext;
 * the constructor just forwards the context provider and unit-of-work manager.
 */
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.OpenIddict.EntityFrameworkCore.Applications;
using quadavan.EntityFrameworkCore;

namespace quadavan.OpenIddict.Applications
{
    public class OpenIddictApplicationRepository : EfCoreOpenIddictApplicationRepository<quadavanDbContext>
    {
        public OpenIddictApplicationRepository(IDbContextProvider<quadavanDbContext> dbContextProvider, IUnitOfWorkManager unitOfWorkManager) : base(dbContextProvider, unitOfWorkManager)
        {
        }
    }
}
