// Stand-in for the Abp.EntityFrameworkCore package (not served here): reaching the EF Core DbContext of a unit of work.
using System;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Uow
{
    public static class UnitOfWorkExtensions
    {
        public static TDbContext GetDbContext<TDbContext>(this IActiveUnitOfWork unitOfWork, MultiTenancySides? multiTenancySide = null, string name = null)
            where TDbContext : DbContext
        {
            return AsEfCoreUnitOfWork(unitOfWork).GetOrCreateDbContext<TDbContext>(multiTenancySide, name);
        }

        public static Task<TDbContext> GetDbContextAsync<TDbContext>(this IActiveUnitOfWork unitOfWork, MultiTenancySides? multiTenancySide = null, string name = null)
            where TDbContext : DbContext
        {
            return AsEfCoreUnitOfWork(unitOfWork).GetOrCreateDbContextAsync<TDbContext>(multiTenancySide, name);
        }

        private static EfCoreUnitOfWork AsEfCoreUnitOfWork(IActiveUnitOfWork unitOfWork)
        {
            if (unitOfWork == null)
            {
                throw new ArgumentNullException(nameof(unitOfWork));
            }

            return unitOfWork as EfCoreUnitOfWork
                   ?? throw new ArgumentException("The unit of work is not an " + nameof(EfCoreUnitOfWork) + " but " + unitOfWork.GetType().FullName + ".", nameof(unitOfWork));
        }
    }
}
