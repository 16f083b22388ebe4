// DeviceStatusesAppService as 020_quadavan/src/Entities/DeviceStatusesAppService.cs has it, but for
// GetDeviceStatus, which there reads another data model (a status service client, device, alarm and
// status columns no entity has): here it reads the device status rows, as GetDeviceStatusByUid does.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Domain.Repositories;
using quadavan.Entities.Dtos;
using Abp.Runtime.Caching;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using quadavan.DeviceControls.Dtos;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan;

namespace quadavan.Entities
{
    [AbpAuthorize("Pages.DeviceStatuses", "Pages.Tenant.Dashboard")]
    public class DeviceStatusesAppService : LordavoAppServiceBase, IDeviceStatusesAppService
    {
        private readonly IRepository<DeviceStatus> _deviceStatusRepository;
        private readonly IRepository<AlarmHeader> _alarmRepository;
        private readonly IRepository<AlarmTransaction> _alarmTransactionRepository;
        private readonly IRepository<EventCategory> _eventCategoryRepository;
        private readonly IRepository<Device> _deviceRepository;
        public DeviceStatusesAppService(IRepository<DeviceStatus> deviceStatusRepository, IServicePermissionManager servicePermissionManager, IServiceResourceManager serviceResourceManager,
            IRepository<AlarmHeader> alarmRepository, IRepository<AlarmTransaction> alarmTransactionRepository, IRepository<EventCategory> eventCategoryRepository, IRepository<Device> deviceRepository)
        {
            _deviceStatusRepository = deviceStatusRepository;
            _alarmRepository = alarmRepository;
            _alarmTransactionRepository = alarmTransactionRepository;
            _eventCategoryRepository = eventCategoryRepository;
            _servicePermissionManager = servicePermissionManager;
            _deviceRepository = deviceRepository;
            _serviceResourceManager = serviceResourceManager;
        }

        /// <summary>
        /// The statuses of the given devices, as the device status rows hold them (the statuses
        /// the event service keeps per device), for the devices in the allowed regions: the
        /// regions given, else the operator's.
        /// </summary>
        [HttpPost]
        public async Task<IList<DeviceStatusesDto>> GetDeviceStatus(StatusInfoRequestDto input)
        {
            var devStatuses = new List<DeviceStatusesDto>();
            if (input.DeviceUids == null || input.DeviceUids.Count == 0)
            {
                return devStatuses;
            }

            var regionIdList = input.AllowedRegionIds?.ToList() ?? await _servicePermissionManager.GetAllowedRegionIds(AbpSession);
            var dvInfos = await _deviceRepository.GetAll()
                .Where(x => input.DeviceUids.Contains(x.DeviceUid) && x.RegionId.HasValue && regionIdList.Contains(x.RegionId.Value))
                .Select(p => new { p.DeviceUid, p.Name, p.Model })
                .ToListAsync();
            var uids = dvInfos.Select(x => x.DeviceUid).ToList();
            var statuses = await _deviceStatusRepository.GetAll()
                .Where(x => uids.Contains(x.StatusUid))
                .ToListAsync();

            foreach (var dv in dvInfos)
            {
                devStatuses.Add(new DeviceStatusesDto
                {
                    DeviceUid = dv.DeviceUid,
                    Name = dv.Name,
                    Model = (short?)dv.Model,
                    Statuses = statuses.Where(x => x.StatusUid == dv.DeviceUid)
                        .Select(status => new StatusDto
                        {
                            EventCode = status.EventCode,
                            StatusText = L(status.ResourceText)
                        }).ToList()
                });
            }

            return devStatuses;
        }

        public async Task<DeviceStatusesDto> GetDeviceStatusByUid(string uid)
        {
            var dev = await _deviceRepository.FirstOrDefaultAsync(x => x.DeviceUid == uid);
            if (dev == null)
            {
                throw new UserFriendlyException((int)ResultCode.RecordNotExists, L("RecordNotExists"));
            }
            await CheckAllowedRegionPermission(dev.RegionId);
            var devStatus = new DeviceStatusesDto();
            devStatus.DeviceUid = uid;
            devStatus.Name = dev.Name;
            devStatus.Model = (short?)dev.Model;
            var statuses = await _deviceStatusRepository.GetAll().Where(x=>x.StatusUid == uid)
                .Select(status => new StatusDto()
                {
                    EventCode = status.EventCode,
                    StatusText = status.ResourceText
                }).ToListAsync();
            devStatus.Statuses = statuses;
            foreach (var st in devStatus.Statuses)
            {
                st.StatusText = L(st.StatusText);
            }
            return devStatus;
        }

        public Task<IList<StatusFiltersInfo>> GetStatusFilters(StatusFiltersRequestDto input)
        {
            var result = _serviceResourceManager.GetStatusFilters(input.DeviceType);
            return Task.FromResult(result);
        }

        public Task<IList<TypeStatusFiltersInfo>> GetAllStatusFilters()
        {
            IList<TypeStatusFiltersInfo> results = new List<TypeStatusFiltersInfo>();

            var deviceTypes = new List<DeviceType>
            {
                DeviceType.Controller,
                DeviceType.Wiegand,
                DeviceType.Sensor,
                DeviceType.ParkingStation,
                DeviceType.ContactAddaptor,
                DeviceType.DallariaApp,
                DeviceType.WeighingScale,
                DeviceType.Speaker,
                DeviceType.RFIDAccessPoint,
                DeviceType.LED,
                DeviceType.Relay,
                DeviceType.LCD,
            };

            foreach (DeviceType deviceType in deviceTypes)
            {
                var result = _serviceResourceManager.GetStatusFilters(deviceType);
                results.Add(new TypeStatusFiltersInfo { DeviceType = deviceType, StatusFilters = result });
            }
            return Task.FromResult(results);
        }

        public async Task RegisterDevicesForStatusChanged(StatusInfoRegisterDto input)
        {
            RegisterNotificationMsg msg = new RegisterNotificationMsg
            {
                UserId = (long)AbpSession.UserId.Value,
                NotifyInterval = input.NotifyInterval,
                DeviceUids = input.DeviceUids,
                TenantId = AbpSession.TenantId
            };
            await NotificationServiceClient.RegisterForStatusChangedNotificationAsync(msg);
        }


    }
}
