// Stand-in for the Abp.ZeroCore package (not served here): ISettingStore on AbpSettings.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Threading;

namespace Abp.Configuration
{
    /// <summary>Reads and writes setting values in AbpSettings (registered by AbpZeroCoreModule in place of ABP's configuration-file store).</summary>
    public class SettingStore : ISettingStore
    {
        private readonly IRepository<Setting, long> _settingRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public SettingStore(IRepository<Setting, long> settingRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            _settingRepository = settingRepository;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public virtual async Task<List<SettingInfo>> GetAllListAsync(int? tenantId, long? userId)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                List<SettingInfo> result;
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    result = (await _settingRepository.GetAllListAsync(s => s.TenantId == tenantId && s.UserId == userId))
                        .Select(ToSettingInfo).ToList();
                }

                await uow.CompleteAsync();
                return result;
            }
        }

        public virtual List<SettingInfo> GetAllList(int? tenantId, long? userId)
        {
            return AsyncHelper.RunSync(() => GetAllListAsync(tenantId, userId));
        }

        public virtual async Task<SettingInfo> GetSettingOrNullAsync(int? tenantId, long? userId, string name)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                Setting setting;
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    setting = await _settingRepository.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.UserId == userId && s.Name == name);
                }

                await uow.CompleteAsync();
                return setting == null ? null : ToSettingInfo(setting);
            }
        }

        public virtual SettingInfo GetSettingOrNull(int? tenantId, long? userId, string name)
        {
            return AsyncHelper.RunSync(() => GetSettingOrNullAsync(tenantId, userId, name));
        }

        public virtual async Task DeleteAsync(SettingInfo settingInfo)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                using (_unitOfWorkManager.Current.SetTenantId(settingInfo.TenantId))
                using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    await _settingRepository.DeleteAsync(s => s.TenantId == settingInfo.TenantId && s.UserId == settingInfo.UserId && s.Name == settingInfo.Name);
                    await _unitOfWorkManager.Current.SaveChangesAsync();
                }

                await uow.CompleteAsync();
            }
        }

        public virtual void Delete(SettingInfo settingInfo)
        {
            AsyncHelper.RunSync(() => DeleteAsync(settingInfo));
        }

        public virtual async Task CreateAsync(SettingInfo settingInfo)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                using (_unitOfWorkManager.Current.SetTenantId(settingInfo.TenantId))
                using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    await _settingRepository.InsertAsync(new Setting(settingInfo.TenantId, settingInfo.UserId, settingInfo.Name, settingInfo.Value));
                    await _unitOfWorkManager.Current.SaveChangesAsync();
                }

                await uow.CompleteAsync();
            }
        }

        public virtual void Create(SettingInfo settingInfo)
        {
            AsyncHelper.RunSync(() => CreateAsync(settingInfo));
        }

        public virtual async Task UpdateAsync(SettingInfo settingInfo)
        {
            using (var uow = _unitOfWorkManager.Begin())
            {
                using (_unitOfWorkManager.Current.SetTenantId(settingInfo.TenantId))
                using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    var setting = await _settingRepository.FirstOrDefaultAsync(s => s.TenantId == settingInfo.TenantId && s.UserId == settingInfo.UserId && s.Name == settingInfo.Name);
                    if (setting != null)
                    {
                        setting.Value = settingInfo.Value;
                        await _settingRepository.UpdateAsync(setting);
                        await _unitOfWorkManager.Current.SaveChangesAsync();
                    }
                }

                await uow.CompleteAsync();
            }
        }

        public virtual void Update(SettingInfo settingInfo)
        {
            AsyncHelper.RunSync(() => UpdateAsync(settingInfo));
        }

        private static SettingInfo ToSettingInfo(Setting setting)
        {
            return new SettingInfo(setting.TenantId, setting.UserId, setting.Name, setting.Value);
        }
    }
}
