using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    /// <summary>
    /// The audit of a device edit: InitAsync keeps the submitted form and the stored device (before
    /// the form is copied onto it) and starts the record; AddChangeLogs diffs the stored
    /// configuration against the submitted one.
    /// </summary>
    public partial class AuditHelper
    {
        protected Device _device;
        protected CreateOrEditDeviceDto _input;
        protected int _operatorId;
        protected IRepository<Device> _deviceRepository;

        /// <summary>
        /// Starts the record of a device: named after its controller (a controller by itself, any
        /// other device as "controller device"). Must run before the form is copied onto umsDevice.
        /// </summary>
        public async Task InitAsync(CreateOrEditDeviceDto input, Device umsDevice, int operatorId,
            IRepository<Device> deviceRepository, DbActionType dbActionType = DbActionType.Modified)
        {
            if (input == null || umsDevice == null)
            {
                return;
            }

            _input = input;
            _device = umsDevice;
            _operatorId = operatorId;
            _deviceRepository = deviceRepository;

            var controllerId = string.IsNullOrEmpty(umsDevice.DeviceUid) ? 0 : UidHelper.GetControllerId(umsDevice.DeviceUid);
            var deviceName = umsDevice.Name ?? input.Name ?? "";
            if (controllerId > 0 && controllerId != umsDevice.Id)
            {
                var controllerName = await GetControllerName(controllerId);
                if (!string.IsNullOrEmpty(controllerName))
                {
                    deviceName = controllerName + " " + deviceName;
                }
            }

            CreateUmsAuditInfo(umsDevice, umsDevice.Type, deviceName, dbActionType);
            _umsAuditInfo.ControllerId = controllerId;
        }

        /// <summary>
        /// Logs the device's own fields that the form submitted to InitAsync changes: the name, and
        /// unless nameOnly (the configuration devices whose forms carry only a name and the
        /// configuration) the address and the enabled state. Region and site are logged by the
        /// callers (AddRegionChangeLog, AddSiteChangeLog). Must run before the form is copied onto the device.
        /// </summary>
        public void AddDeviceChangesLog(bool nameOnly = false)
        {
            if (_umsAuditInfo == null || _input == null || _device == null)
            {
                return;
            }

            if (_input.Name != null && _input.Name != _device.Name)
            {
                AddFieldAuditLog("Name", _device.Name ?? "", _input.Name);
            }

            if (nameOnly)
            {
                return;
            }

            if (_input.Address.HasValue && _input.Address != _device.Address)
            {
                AddFieldAuditLog("Address", _device.Address?.ToString() ?? "", _input.Address.Value.ToString());
            }

            if (_input.Enabled.HasValue && _input.Enabled != _device.Enabled)
            {
                AddFieldAuditLog("Enabled", _device.Enabled?.ToString() ?? "", _input.Enabled.Value.ToString());
            }
        }

        /// <summary>
        /// Starts a record for umsDevice; an empty deviceName falls back to the device's own name.
        /// </summary>
        public void CreateUmsAuditInfo(Device umsDevice, DeviceType deviceType, string deviceName, DbActionType dbActionType)
        {
            _umsAuditInfo = new UmsAuditInfo
            {
                OperatorId = _operatorId,
                EventUid = umsDevice.DeviceUid,
                DeviceName = string.IsNullOrEmpty(deviceName) ? umsDevice.Name : deviceName,
                RegionId = umsDevice.RegionId,
                SiteId = umsDevice.SiteId,
                TenantId = umsDevice.TenantId,
                DeviceType = deviceType,
                DbActionType = dbActionType,
                ChangeLogs = new List<ChangeLog>()
            };
        }

        /// <summary>
        /// Logs the changes of the configuration JSON: the stored one (config.ConfigData) against the
        /// one submitted to InitAsync. Must run before config.ConfigData is replaced; the fields that
        /// the Handle* methods logged themselves are left out (AddExcludeProp).
        /// </summary>
        public void AddChangeLogs(DeviceConfig config)
        {
            if (_umsAuditInfo == null || config == null || _input?.ConfigData == null || string.IsNullOrEmpty(config.ConfigData))
            {
                return;
            }

            DoJsonDiff(config.ConfigData, _input.ConfigData.ToString());
        }

        /// <summary>
        /// The controller's name, or "" when there is none; read through db when given, else through
        /// the repository given to InitAsync.
        /// </summary>
        public async Task<string> GetControllerName(int controllerId, quadavanDbContext db = null)
        {
            if (controllerId <= 0)
            {
                return "";
            }

            string name;
            if (db != null)
            {
                name = await db.Devices.Where(d => d.Id == controllerId).Select(d => d.Name).FirstOrDefaultAsync();
            }
            else if (_deviceRepository != null)
            {
                name = await _deviceRepository.GetAll().Where(d => d.Id == controllerId).Select(d => d.Name).FirstOrDefaultAsync();
            }
            else
            {
                name = null;
            }

            return name ?? "";
        }

        /// <summary>
        /// A record for a link that a background job adds or removes (a holiday or timezone on a
        /// controller): named "controller device", in the operator's region when one is given.
        /// </summary>
        public static async Task<UmsAuditInfo> CreateUmsAuditInfoBackground(Device device, string deviceUid, DbActionType dbActionType,
            quadavanDbContext db, int userId, int? operatorRegionId = null)
        {
            var controllerId = UidHelper.GetControllerId(deviceUid);
            var controllerName = await db.Devices.Where(d => d.Id == controllerId).Select(d => d.Name).FirstOrDefaultAsync();
            return CreateBackgroundInfo(device, deviceUid, dbActionType, controllerId, controllerName, userId, operatorRegionId);
        }

        public static async Task<UmsAuditInfo> CreateUmsAuditInfoBackground(Device device, string deviceUid, DbActionType dbActionType,
            IRepository<Device> deviceRepository, int userId, int? operatorRegionId = null)
        {
            var controllerId = UidHelper.GetControllerId(deviceUid);
            var controllerName = await deviceRepository.GetAll().Where(d => d.Id == controllerId).Select(d => d.Name).FirstOrDefaultAsync();
            return CreateBackgroundInfo(device, deviceUid, dbActionType, controllerId, controllerName, userId, operatorRegionId);
        }

        private static UmsAuditInfo CreateBackgroundInfo(Device device, string deviceUid, DbActionType dbActionType,
            int controllerId, string controllerName, int userId, int? operatorRegionId)
        {
            var deviceName = device?.Name ?? "";
            return new UmsAuditInfo
            {
                OperatorId = userId,
                EventUid = deviceUid,
                DeviceName = string.IsNullOrEmpty(controllerName) ? deviceName : controllerName + " " + deviceName,
                RegionId = operatorRegionId ?? device?.RegionId,
                SiteId = device?.SiteId,
                TenantId = device?.TenantId,
                ControllerId = controllerId,
                DeviceType = UidHelper.GetDeviceType(deviceUid),
                DbActionType = dbActionType,
                ChangeLogs = new List<ChangeLog>()
            };
        }
    }
}
