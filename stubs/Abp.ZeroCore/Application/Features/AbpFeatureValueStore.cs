// Stand-in for the Abp.ZeroCore package (not served here): feature values of tenants and editions.
using System.Threading.Tasks;
using Abp.Application.Editions;
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Abp.Threading;

namespace Abp.Application.Features
{
    /// <summary>
    /// A tenant's feature value: its own TenantFeatureSetting if any, else its edition's EditionFeatureSetting,
    /// else null (ABP then uses the feature's default value).
    /// </summary>
    public class AbpFeatureValueStore<TTenant, TUser> : IFeatureValueStore, ITransientDependency
        where TTenant : AbpTenant<TUser>
        where TUser : AbpUserBase
    {
        private readonly IRepository<TTenant> _tenantRepository;
        private readonly IRepository<TenantFeatureSetting, long> _tenantFeatureRepository;
        private readonly IRepository<EditionFeatureSetting, long> _editionFeatureRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public AbpFeatureValueStore(
            IRepository<TTenant> tenantRepository,
            IRepository<TenantFeatureSetting, long> tenantFeatureRepository,
            IRepository<EditionFeatureSetting, long> editionFeatureRepository,
            IUnitOfWorkManager unitOfWorkManager)
        {
            _tenantRepository = tenantRepository;
            _tenantFeatureRepository = tenantFeatureRepository;
            _editionFeatureRepository = editionFeatureRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// This stub reads the tenant and edition values straight from the repositories on every
        /// call; ABP's feature value store keeps them in caches instead.
        /// </summary>
        public virtual async Task<string> GetValueOrNullAsync(int tenantId, Feature feature)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                string value;
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    var tenantSetting = await _tenantFeatureRepository.FirstOrDefaultAsync(f => f.TenantId == tenantId && f.Name == feature.Name);
                    value = tenantSetting?.Value;
                }

                if (value == null)
                {
                    using (_unitOfWorkManager.Current.SetTenantId(null))
                    {
                        var tenant = await _tenantRepository.FirstOrDefaultAsync(tenantId);
                        if (tenant?.EditionId != null)
                        {
                            var editionId = tenant.EditionId.Value;
                            var editionSetting = await _editionFeatureRepository.FirstOrDefaultAsync(f => f.EditionId == editionId && f.Name == feature.Name);
                            value = editionSetting?.Value;
                        }
                    }
                }

                await uow.CompleteAsync();
                return value;
            }
        }

        public virtual string GetValueOrNull(int tenantId, Feature feature)
        {
            return AsyncHelper.RunSync(() => GetValueOrNullAsync(tenantId, feature));
        }
    }
}
