using quadavan.EntityFrameworkCore;

namespace quadavan.Services.SendConfig
{
    internal partial class SendBaseConfig
    {
        /// <summary>
        /// The stored name, config and flags of an undeleted device; null when the device or its
        /// config is missing.
        /// </summary>
        protected QueryConfigData LoadConfigData(string deviceUid)
        {
            return (from dev in _dbContext.Devices
                    join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                    where dev.DeviceUid == deviceUid && !dev.IsDeleted
                    orderby cfg.Id
                    select new QueryConfigData
                    {
                        Name = dev.Name,
                        ConfigData = cfg.ConfigData,
                        Enabled = dev.Enabled,
                        Model = (short?)dev.Model
                    }).FirstOrDefault();
        }
    }
}
