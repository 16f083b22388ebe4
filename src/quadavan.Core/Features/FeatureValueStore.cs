/*
 * Binds ABP's feature value store to the application's Tenant and User types. It reads values from
 * the tenant and edition feature setting repositories given to it and adds no behaviour of its
 * own. IdentityRegistrar registers it.
 */
using Abp.Application.Editions;
using Abp.Application.Features;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using quadavan.Authorization.Users;
using quadavan.MultiTenancy;

namespace quadavan.Features
{
    public class FeatureValueStore : AbpFeatureValueStore<Tenant, User>
    {
        public FeatureValueStore(
            IRepository<Tenant> tenantRepository,
            IRepository<TenantFeatureSetting, long> tenantFeatureRepository,
            IRepository<EditionFeatureSetting, long> editionFeatureRepository,
            IUnitOfWorkManager unitOfWorkManager)
            : base(tenantRepository, tenantFeatureRepository, editionFeatureRepository, unitOfWorkManager)
        {
        }
    }
}
