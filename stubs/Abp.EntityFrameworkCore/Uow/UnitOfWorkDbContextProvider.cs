// Stand-in for the Abp.EntityFrameworkCore package (not served here): the IDbContextProvider that hands out the current unit of work's DbContext.
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Uow
{
    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext>
        where TDbContext : DbContext
    {
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;

        public UnitOfWorkDbContextProvider(ICurrentUnitOfWorkProvider currentUnitOfWorkProvider)
        {
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
        }

        public TDbContext GetDbContext()
        {
            return GetDbContext(null);
        }

        public TDbContext GetDbContext(MultiTenancySides? multiTenancySide)
        {
            return GetCurrentUnitOfWork().GetDbContext<TDbContext>(multiTenancySide);
        }

        public Task<TDbContext> GetDbContextAsync()
        {
            return GetDbContextAsync(null);
        }

        public Task<TDbContext> GetDbContextAsync(MultiTenancySides? multiTenancySide)
        {
            return GetCurrentUnitOfWork().GetDbContextAsync<TDbContext>(multiTenancySide);
        }

        private IActiveUnitOfWork GetCurrentUnitOfWork()
        {
            // Outside a unit of work this stub throws AbpException; ABP passes the null unit of
            // work on, and the GetDbContext extension's null check throws ArgumentNullException.
            return _currentUnitOfWorkProvider.Current
                   ?? throw new AbpException("A DbContext can only be had inside a unit of work.");
        }
    }
}
