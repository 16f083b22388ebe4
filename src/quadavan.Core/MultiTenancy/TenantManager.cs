/*
 * Binds ABP's tenant manager to the application's Tenant, User and EditionManager types and adds
 * no behaviour; IdentityRegistrar registers it.
 */
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using quadavan.Authorization.Users;
using quadavan.Editions;

namespace quadavan.MultiTenancy
{
    public class TenantManager : AbpTenantManager<Tenant, User>
    {
        public TenantManager(IRepository<Tenant> tenantRepository, EditionManager editionManager)
            : base(tenantRepository, editionManager)
        {
        }
    }
}
