/*
 * Binds the ABP Entity Framework Core repository for OpenIddict tokens to quadavanDbContext,
 * forwarding the context provider and unit-of-work manager to the base class.
 */
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.OpenIddict.EntityFrameworkCore.Tokens;
using quadavan.EntityFrameworkCore;

namespace quadavan.OpenIddict.Tokens
{
    public class OpenIddictTokenRepository : EfCoreOpenIddictTokenRepository<quadavanDbContext>
    {
        public OpenIddictTokenRepository(IDbContextProvider<quadavanDbContext> dbContextProvider, IUnitOfWorkManager unitOfWorkManager) : base(dbContextProvider, unitOfWorkManager)
        {
        }
    }
}
