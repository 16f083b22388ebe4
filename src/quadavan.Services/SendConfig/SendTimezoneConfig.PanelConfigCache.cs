using Abp.Events.Bus;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    internal partial class SendTimezoneConfig
    {
        /// <summary>The controller's stored device configs, read through this command's context.</summary>
        private PanelConfigCache _panelConfigCache => new PanelConfigCache(_dbContext);
    }

    /// <summary>One stored device of a controller with its config data.</summary>
    internal class PanelConfigItem
    {
        public DeviceType DeviceType { get; set; }
        public string DeviceUid { get; set; }
        public string ConfigData { get; set; }
    }

    /// <summary>Reads the undeleted devices of a controller together with their stored configs.</summary>
    internal class PanelConfigCache
    {
        private readonly quadavanDbContext _dbContext;

        public PanelConfigCache(quadavanDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public Task<List<PanelConfigItem>> GetDevicesAsync(int controllerId)
        {
            return (from dev in _dbContext.Devices
                    join cfg in _dbContext.DeviceConfigs on dev.Id equals cfg.DeviceId
                    where dev.ParentId == controllerId && !dev.IsDeleted
                    orderby dev.Address
                    select new PanelConfigItem { DeviceType = dev.Type, DeviceUid = dev.DeviceUid, ConfigData = cfg.ConfigData }).ToListAsync();
        }
    }

    /// <summary>The error of a config send, as its numeric code.</summary>
    internal class ErrorInfo
    {
        public int ErrorCode { get; set; }
    }

    /// <summary>The result of sending one device's config; no error means it was sent.</summary>
    internal class DeviceConfigResultMessage : EventData
    {
        public DeviceConfigResultMessage(string deviceUid, ErrorInfo error = null)
        {
            DeviceUid = deviceUid;
            Error = error;
        }

        public string DeviceUid { get; }
        public ErrorInfo Error { get; }
    }

    /// <summary>Publishes config results on the ABP event bus, for whatever handles them in the process.</summary>
    internal static class Bus
    {
        public static void Publish<TEventData>(TEventData eventData) where TEventData : IEventData
        {
            EventBus.Default.Trigger(eventData);
        }
    }
}
