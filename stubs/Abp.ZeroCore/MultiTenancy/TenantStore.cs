// Stand-in for the Abp.ZeroCore package (not served here): ITenantStore on AbpTenants.
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Abp.MultiTenancy
{
    /// <summary>Finds tenants for ABP's tenant resolver (registered by AbpZeroCoreModule for the application's tenant type).</summary>
    public class TenantStore<TTenant> : ITenantStore
        where TTenant : AbpTenantBase
    {
        private readonly IRepository<TTenant> _tenantRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public TenantStore(IRepository<TTenant> tenantRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _tenantRepository = tenantRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// This stub reads the tenant repository on each lookup, where Abp.ZeroCore's TenantStore
        /// finds tenants through the tenant cache.
        /// </summary>
        public virtual TenantInfo Find(int tenantId)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                TTenant tenant;
                using (_unitOfWorkManager.Current.SetTenantId(null))
                {
                    tenant = _tenantRepository.FirstOrDefault(tenantId);
                }

                uow.Complete();
                return tenant == null ? null : new TenantInfo(tenant.Id, tenant.TenancyName);
            }
        }

        public virtual TenantInfo Find(string tenancyName)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                TTenant tenant;
                using (_unitOfWorkManager.Current.SetTenantId(null))
                {
                    tenant = _tenantRepository.FirstOrDefault(t => t.TenancyName == tenancyName);
                }

                uow.Complete();
                return tenant == null ? null : new TenantInfo(tenant.Id, tenant.TenancyName);
            }
        }
    }
}
