/*
 * Builds the audit record for region changes. One of the init methods must run first, because each
 * one creates _umsAuditInfo with an empty ChangeLogs list. InitRegionAudit works from a region or
 * DTO, and InitRegionAuditAsync works from a device. The Add methods then append Field/Old/New
 * entries to that shared list, and only Add checks for a missing record. Device-membership entries
 * put the device name in New when a device is added and in Old when it is removed. The name comes
 * from a Device entity, a stored repository or a db context.
 */
using Abp.Domain.Repositories;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public class RegionAuditHelper : AuditHelper
    {
        /// <summary>
        /// Set by the repository-taking methods and read by GetDeviceName(int). It stays null until
        /// one of them runs.
        /// </summary>
        private IRepository<Device> _deviceRepository;
        public RegionAuditHelper()
        {

        }

        public void InitRegionAudit(CreateOrEditRegionDto input, Region region, int operatorId)
        {
            // The id comes from the DTO when it is given, otherwise from the region. With no id,
            // _umsAuditInfo is left as it was.
            int? id = input != null ? input.Id : region?.Id;
            if (id.HasValue)
            {
                var EventUid = UidHelper.BuildDeviceUid(DeviceType.Region, 0, id.Value);
                _umsAuditInfo = new UmsAuditInfo()
                {
                    OperatorId = operatorId,
                    DeviceName = input != null ? input.Name : "Region",
                    EventUid = EventUid,
                    DeviceType = DeviceType.Region,
                    DbActionType = DbActionType.Modified,
                    ChangeLogs = new System.Collections.Generic.List<ChangeLog>()
                };
            }
        }

        /// <summary>
        /// Same as the overload above, but the name is always taken from the region entity.
        /// </summary>
        public void InitRegionAudit(Region region, int operatorId)
        {
            int? id = region?.Id;
            if (id.HasValue)
            {
                var EventUid = UidHelper.BuildDeviceUid(DeviceType.Region, 0, id.Value);
                _umsAuditInfo = new UmsAuditInfo()
                {
                    OperatorId = operatorId,
                    DeviceName = region.Name,
                    EventUid = EventUid,
                    DeviceType = DeviceType.Region,
                    DbActionType = DbActionType.Modified,
                    ChangeLogs = new System.Collections.Generic.List<ChangeLog>()
                };
            }
        }

        /// <summary>
        /// Each step adds an entry only when the DTO is non-null and that value differs from the
        /// stored region.
        /// </summary>
        public void AddChangeLog(CreateOrEditRegionDto input, Region region)
        {
            AddDeviceNameChangeLog(input, region);
            AddRegionNotesChangeLog(input, region);
            AddRegionCardholderLimitChangeLog(input, region);
        }

        private void AddDeviceNameChangeLog(CreateOrEditRegionDto input, Region region)
        {
            if (input != null && input.Name != region.Name)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Name", Old = region.Name, New = input.Name });
            }
        }

        private void AddRegionNotesChangeLog(CreateOrEditRegionDto input, Region region)
        {
            if (input != null && input.Notes != region.Notes)
            {
                _umsAuditInfo.ChangeLogs.Add(new ChangeLog() { Field = "Notes", Old = region.Notes, New = input.Notes });
            }
        }

        private void AddRegionCardholderLimitChangeLog(CreateOrEditRegionDto input, Region region)
        {
            if (input != null)
            {
                if (input.CardholdersInRegionLimit != region.CardholdersInRegionLimit)
                {
                    _umsAuditInfo.ChangeLogs.Add(new ChangeLog()
                    {
                        Field = "CardholdersInRegionLimit",
                        Old = !region.CardholdersInRegionLimit.HasValue ? "None" : $"{region.CardholdersInRegionLimit}",
                        New = !input.CardholdersInRegionLimit.HasValue ? "None" : $"{input.CardholdersInRegionLimit}"
                    });
                }
            }
        }

        /// <summary>
        /// With add true, the entry reads Old "" and New the sub-region name. With add false it is
        /// the reverse.
        /// </summary>
        public void AddSubRegionChangeLog(Region region, bool add)
        {
            if (region != null)
            {
                var changeLog = new ChangeLog()
                {
                    Field = "SubRegion",
                    Old = add ? "" : region.Name,
                    New = add ? region.Name : ""
                };
                _umsAuditInfo.ChangeLogs.Add(changeLog);
            }
        }

        /// <summary>
        /// Runs synchronously despite its name and takes the name straight from the given entity. A
        /// null device adds nothing.
        /// </summary>
        public void AddDeviceToRegionChangeLogAsync(Device dev, bool add)
        {
            if (dev != null)
            {
                var deviceName = dev.Name;
                var changeLog = new ChangeLog()
                {
                    Field = "DeviceToRegion",
                    Old = add ? "" : deviceName,
                    New = add ? deviceName : ""
                };
                _umsAuditInfo.ChangeLogs.Add(changeLog);
            }
        }

        /// <summary>
        /// Stores the repository in the field so that later GetDeviceName(int) calls can use it.
        /// The name is null when no repository is available.
        /// </summary>
        public async Task AddDeviceToRegionChangeLogAsync(int deviceId, bool add, IRepository<Device> deviceRepository)
        {
            _deviceRepository = deviceRepository;
            var deviceName = await GetDeviceName(deviceId);
            var changeLog = new ChangeLog()
            {
                Field = "DeviceToRegion",
                Old = add ? "" : deviceName,
                New = add ? deviceName : ""
            };
            _umsAuditInfo.ChangeLogs.Add(changeLog);
        }

        /// <summary>
        /// Looks up the device through the db context synchronously. regionMapType only chooses the
        /// Field label, and any value not listed keeps "DeviceToRegion".
        /// </summary>
        public Task AddDeviceToRegionChangeLogAsync(int deviceId, bool add, quadavanDbContext db, RegionMapType regionMapType = RegionMapType.Region)
        {
            var deviceName = GetDeviceName(deviceId, db);
            string field = "DeviceToRegion";
            switch (regionMapType)
            {
                case RegionMapType.Region:
                    field = "DeviceToRegion";
                    break;
                case RegionMapType.IngressRegion:
                    field = "IngressDeviceToRegion";
                    break;
                case RegionMapType.EgressRegion:
                    field = "EgressDeviceToRegion";
                    break;
            }
            var changeLog = new ChangeLog()
            {
                Field = field,
                Old = add ? "" : deviceName,
                New = add ? deviceName : ""
            };
            _umsAuditInfo.ChangeLogs.Add(changeLog);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns null when no repository has been stored.
        /// </summary>
        protected async Task<string> GetDeviceName(int id)
        {
            if (_deviceRepository is not null)
            {
                var dev = await _deviceRepository.GetAsync(id);
                if (dev is not null) return dev.Name;
            }
            return null;
        }

        /// <summary>
        /// Returns null when db is null or no device has this id.
        /// </summary>
        protected string GetDeviceName(int id, quadavanDbContext db)
        {
            if (db is not null)
            {
                var dev = System.Linq.Queryable.FirstOrDefault(db.Devices, d => d.Id == id);
                if (dev is not null) return dev.Name;
            }
            return null;
        }

        /// <summary>
        /// Builds the audit record for a device, using its controller's data when it can be found.
        /// Note that this changes the given device: it copies the controller's SiteId, and also its
        /// RegionId when the device type does not support regions.
        /// </summary>
        internal async Task InitRegionAuditAsync(Device device, int userId, IRepository<Device> deviceRepository)
        {
            var deviceType = device.Type;
            var controllerId = UidHelper.GetControllerId(device.DeviceUid);
            string deviceName = device.Name;
            _deviceRepository = deviceRepository ?? _deviceRepository;
            // The controller lookup runs only when controllerId is positive and a repository
            // was passed here or set by an earlier call.
            if (controllerId > 0 && _deviceRepository is not null)
            {
                var dev = await _deviceRepository.GetAsync(controllerId);
                if (dev is not null)
                {
                    // Controllers keep their own name. Other devices are prefixed with the
                    // controller name, for example "Main" and "Door 1" give "Main Door 1". If the
                    // controller name is empty, the device name is used unchanged.
                    if (!string.IsNullOrEmpty(dev.Name))
                        if (deviceType == DeviceType.Controller)
                            deviceName = device.Name;
                        else
                            deviceName = dev.Name + " " + device.Name;
                    device.SiteId = dev.SiteId;
                    if (!ControlHelper.DeviceRegionSupport(deviceType))
                        device.RegionId = dev.RegionId;
                }
            }
            // SiteId and RegionId are read after the copy above, so they reflect the controller's
            // values when the lookup succeeded.
            _umsAuditInfo = new UmsAuditInfo()
            {
                OperatorId = userId,
                DeviceName = deviceName,
                EventUid = device.DeviceUid,
                DeviceType = deviceType,
                DbActionType = DbActionType.Modified,
                SiteId = device.SiteId,
                RegionId = device.RegionId,
                TenantId = device.TenantId,
                ControllerId = device.ParentId,
                ChangeLogs = new System.Collections.Generic.List<ChangeLog>()
            };
        }

        /// <summary>
        /// Unlike the other Add methods, this does nothing when no audit record has been
        /// initialized.
        /// </summary>
        internal void Add(ChangeLog changeLog)
        {
            if (_umsAuditInfo != null)
            {
                _umsAuditInfo.ChangeLogs.Add(changeLog);
            }
        }
    }
}
