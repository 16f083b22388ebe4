// Stand-in for the Abp.ZeroCore package (not served here): languages read from AbpLanguages.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Abp.Threading;

namespace Abp.Localization
{
    /// <summary>
    /// Unlike Abp.ZeroCore's IApplicationLanguageManager, which can also add, remove and update
    /// languages and set the default one, this stub's interface only reads them.
    /// </summary>
    public interface IApplicationLanguageManager
    {
        /// <summary>The host's languages plus those of the tenant (a tenant's language overrides a host one of the same name).</summary>
        Task<IReadOnlyList<ApplicationLanguage>> GetLanguagesAsync(int? tenantId);

        IReadOnlyList<ApplicationLanguage> GetLanguages(int? tenantId);

        /// <summary>The language named by the DefaultLanguage setting of the tenant (or host), or null.</summary>
        Task<ApplicationLanguage> GetDefaultLanguageOrNullAsync(int? tenantId);

        ApplicationLanguage GetDefaultLanguageOrNull(int? tenantId);
    }

    public class ApplicationLanguageManager : IApplicationLanguageManager, ITransientDependency
    {
        private readonly IRepository<ApplicationLanguage> _languageRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly ISettingManager _settingManager;

        public ApplicationLanguageManager(IRepository<ApplicationLanguage> languageRepository, IUnitOfWorkManager unitOfWorkManager, ISettingManager settingManager)
        {
            _languageRepository = languageRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _settingManager = settingManager;
        }

        public virtual async Task<IReadOnlyList<ApplicationLanguage>> GetLanguagesAsync(int? tenantId)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                List<ApplicationLanguage> languages;
                using (_unitOfWorkManager.Current.SetTenantId(null))
                using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    // This stub queries AbpLanguages on every call, where Abp.ZeroCore's manager
                    // keeps each tenant's and the host's languages in a cache.
                    languages = await _languageRepository.GetAllListAsync(l => l.TenantId == null || l.TenantId == tenantId);
                }

                await uow.CompleteAsync();
                return Merge(languages, tenantId);
            }
        }

        public virtual IReadOnlyList<ApplicationLanguage> GetLanguages(int? tenantId)
        {
            return AsyncHelper.RunSync(() => GetLanguagesAsync(tenantId));
        }

        public virtual async Task<ApplicationLanguage> GetDefaultLanguageOrNullAsync(int? tenantId)
        {
            var name = tenantId.HasValue
                ? await _settingManager.GetSettingValueForTenantAsync(LocalizationSettingNames.DefaultLanguage, tenantId.Value)
                : await _settingManager.GetSettingValueForApplicationAsync(LocalizationSettingNames.DefaultLanguage);

            var languages = await GetLanguagesAsync(tenantId);
            return languages.FirstOrDefault(l => l.Name == name);
        }

        public virtual ApplicationLanguage GetDefaultLanguageOrNull(int? tenantId)
        {
            return AsyncHelper.RunSync(() => GetDefaultLanguageOrNullAsync(tenantId));
        }

        private static IReadOnlyList<ApplicationLanguage> Merge(List<ApplicationLanguage> languages, int? tenantId)
        {
            var result = languages.Where(l => l.TenantId == null).ToDictionary(l => l.Name);
            if (tenantId.HasValue)
            {
                foreach (var tenantLanguage in languages.Where(l => l.TenantId == tenantId))
                {
                    result[tenantLanguage.Name] = tenantLanguage;
                }
            }

            return result.Values.OrderBy(l => l.DisplayName).ToList();
        }
    }

    /// <summary>The ILanguageProvider used when Configuration.Modules.Zero().LanguageManagement.EnableDbLocalization() was called.</summary>
    public class ApplicationLanguageProvider : ILanguageProvider
    {
        private readonly IApplicationLanguageManager _applicationLanguageManager;

        public IAbpSession AbpSession { get; set; }

        public ApplicationLanguageProvider(IApplicationLanguageManager applicationLanguageManager)
        {
            _applicationLanguageManager = applicationLanguageManager;
            AbpSession = NullAbpSession.Instance;
        }

        public IReadOnlyList<LanguageInfo> GetLanguages()
        {
            var tenantId = AbpSession.TenantId;
            // When no default language is found, this stub marks no language as default, while
            // Abp.ZeroCore's provider marks the first language of the list as the default.
            var defaultLanguage = _applicationLanguageManager.GetDefaultLanguageOrNull(tenantId);
            return _applicationLanguageManager.GetLanguages(tenantId)
                .Select(l => new LanguageInfo(l.Name, l.DisplayName, l.Icon, defaultLanguage != null && defaultLanguage.Name == l.Name, l.IsDisabled))
                .ToList();
        }

        public IReadOnlyList<LanguageInfo> GetActiveLanguages()
        {
            return GetLanguages().Where(l => !l.IsDisabled).ToList();
        }
    }
}
