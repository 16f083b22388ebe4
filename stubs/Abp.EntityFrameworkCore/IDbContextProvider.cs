// Stand-in for the Abp.EntityFrameworkCore package (not served here): gives repositories and services the DbContext of the current unit of work.
using System.Threading.Tasks;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    public interface IDbContextProvider<TDbContext>
        where TDbContext : DbContext
    {
        TDbContext GetDbContext();

        TDbContext GetDbContext(MultiTenancySides? multiTenancySide);

        Task<TDbContext> GetDbContextAsync();

        Task<TDbContext> GetDbContextAsync(MultiTenancySides? multiTenancySide);
    }
}
