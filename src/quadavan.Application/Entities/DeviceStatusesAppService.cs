/*
 * Builds device status views for a dashboard. Stored status rows are grouped by device uid and
 * joined with device records, which are filtered by allowed regions. Status texts are localized,
 * and devices with automatic status also get one alarm entry per alarm header, built from alarm
 * transactions and event categories. A single-device lookup checks region permission before
 * returning its statuses. Filter lists come from the resource manager, and status-change
 * registration sends the current user, tenant and device uids to the notification client.
 */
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
    /// <summary>
    /// ABP grants access when the caller holds either listed permission, since all permissions are
    /// not required by default.
    /// </summary>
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
            // The permission manager drives region filtering in GetDeviceStatus; the resource
            // manager feeds both filter methods.
            _servicePermissionManager = servicePermissionManager;
            _deviceRepository = deviceRepository;
            _serviceResourceManager = serviceResourceManager;
        }

        /// <summary>
        /// POST lets the request DTO, with its uid and region lists, arrive in the body.
        /// </summary>
        [HttpPost]
        public async Task<IList<DeviceStatusesDto>> GetDeviceStatus(StatusInfoRequestDto input)
        {
            var devStatuses = new List<DeviceStatusesDto>();
            // A null AllowedRegionIds falls back to the user's regions. An empty supplied list
            // disables region filtering, because the filter below applies only when the list has
            // items.
            List<int> regionIdList = new List<int>();
            //if allowed region filtering is not applied, get allowed region ids from logged in user.
            if (input.AllowedRegionIds == null)
                regionIdList = await _servicePermissionManager.GetAllowedRegionIds(AbpSession);
            else
                regionIdList = input.AllowedRegionIds.ToList();
            // Status rows are keyed by device uid in StatusUid. Grouping in memory gives one group
            // per device, each holding all of that device's status rows.
            var statusInfos = (await _deviceStatusRepository.GetAll().Where(x => input.DeviceUids.Contains(x.StatusUid)).ToListAsync()).GroupBy(x => x.StatusUid).ToList();

            // With no matching status rows the method returns an empty list.
            if (statusInfos != null && statusInfos.Count > 0)
            {
                // Only devices that have at least one status group are loaded, and only the
                // columns used below are projected.
                var dvInfos = _deviceRepository.GetAll().Where(x => statusInfos.Select(x => x.Key).Contains(x.DeviceUid)).Select(p => new
                {
                    p.Id,
                    p.DeviceUid,
                    p.Name,
                    p.RegionId,
                    p.Model,
                    p.AutoStatus
                }).ToList();
                // Devices without a region are always kept. For example, with regions {3}, devices
                // in regions 3, 5 and none keep 3 and none.
                if(regionIdList.Count > 0)
                    dvInfos = dvInfos.Where(x=>!x.RegionId.HasValue || regionIdList.Contains(x.RegionId.Value)).ToList();
                foreach (var dv in dvInfos)
                {
                    // Uids are group keys, so a device matches at most one group; a device with no
                    // group is skipped.
                    var sts = statusInfos.FirstOrDefault(x => x.Key == dv.DeviceUid);
                    if (sts != null)
                    {
                        var devStatus = new DeviceStatusesDto();
                        devStatus.DeviceUid = dv.DeviceUid;
                        devStatus.Name = dv.Name;
                        devStatus.Model = (short?)dv.Model;
                        // ResourceText serves as the localization key for each status row's
                        // display text.
                        devStatus.Statuses = sts.Select(item => new StatusDto()
                        {
                            EventCode = item.EventCode,
                            StatusText = L(item.ResourceText)
                        }
                        ).ToList();
                        // Only devices flagged AutoStatus get extra alarm entries.
                        if (dv.AutoStatus)
                        {
                            // Each alarm header for this device takes the first event code among
                            // its transactions at the header's current AlarmIndex. Its category is
                            // the first category of this device whose event code matches such a
                            // transaction, or 0 when none matches.
                            var alarms = _alarmRepository.GetAll().Where(x => x.AlarmUid == dv.DeviceUid)
                                .Select(t => new
                                {
                                    hid = t.Id,
                                    AlarmCategoryId = _eventCategoryRepository.GetAll().Where(cat => cat.DeviceId == dv.Id && _alarmTransactionRepository.GetAll().Any(p => p.AlarmHeaderId == t.Id && p.AlarmIndex == t.AlarmIndex && p.EventCode == cat.EventCode)).Select(cat => cat.Id).FirstOrDefault(),
                                    AlarmEventCode = _alarmTransactionRepository.GetAll().Where(p => p.AlarmHeaderId == t.Id && p.AlarmIndex == t.AlarmIndex).Select(p => p.EventCode).FirstOrDefault(),
                                    FromDate = t.CreationTime
                                }).ToList();

                            // This query loads the transactions of every header, at any
                            // AlarmIndex, that match a category of this device by event code.
                            // Transactions without a matching category drop out, and it runs once
                            // per device at the ToList below.
                            var alarmContactEvents = from p in _alarmTransactionRepository.GetAll()
                                                     where alarms.Select(x => x.hid).Contains(p.AlarmHeaderId)
                                                     join cat in _eventCategoryRepository.GetAll()
                                                     on new { p.EventCode, DeviceId = dv.Id } equals new { cat.EventCode, cat.DeviceId }
                                                     select new { p, cat };
                            var alTrans = alarmContactEvents.ToList();
                            foreach (var al in alarms)
                            {
                                // Each alarm header adds one entry to the device's statuses, shown
                                // as the localized "ALARM" text.
                                var statusItem = new StatusDto()
                                {
                                    AttributeId = null,
                                    DoorId = null,
                                    TimeStamp = null,
                                    StatusText = L("ALARM"),
                                    DoorNo = ""
                                };
                                // The comment is a resource key formed from the event code, for
                                // example code 12 gives "E12".
                                statusItem.Comment = L("E" + al.AlarmEventCode);
                                statusItem.EventCode = (short)EventCode.Alarm;
                                // This category from the header lookup stays unless a
                                // contact-adaptor transaction below replaces it.
                                statusItem.EventCategoryId = al.AlarmCategoryId;
                                var trns = alTrans.Where(x => x.p.AlarmHeaderId == al.hid).ToList();
                                // Transactions are applied in order, so the last one wins for
                                // category, attribute and door number.
                                foreach (var tr in trns)
                                {
                                    if (tr.p.DeviceType == DeviceType.ContactAddaptor)
                                    {
                                        // A case-insensitive match such as "Door Closed" sets the
                                        // DoorClosed value; any other description sets the Alarm
                                        // value.
                                        if (tr.p.AlarmDescription.ToLower().Contains("close"))
                                            statusItem.EventCategoryId = (int)EventCode.DoorClosed;
                                        else
                                            statusItem.EventCategoryId = (int)EventCode.Alarm;
                                    }
                                    else
                                    {
                                        // For other device types, the transaction's event code and
                                        // description become the attribute id and the door number.
                                        statusItem.AttributeId = (int)tr.p.EventCode;
                                        statusItem.DoorNo = tr.p.AlarmDescription;
                                    }
                                }
                                devStatus.Statuses.Add(statusItem);
                            }
                        }
                        devStatuses.Add(devStatus);
                    }

                }
            }

            return devStatuses;

        }

        /// <summary>
        /// Throws a user-facing RecordNotExists error when no device has this uid, and checks
        /// region permission before reading statuses. Alarm entries are not added here.
        /// </summary>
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
            // Texts are loaded raw and localized in a second pass over the loaded list.
            foreach (var st in devStatus.Statuses)
            {
                st.StatusText = L(st.StatusText);
            }
            return devStatus;
        }

        /// <summary>
        /// The lookup is synchronous and is returned as an already completed task.
        /// </summary>
        public Task<IList<StatusFiltersInfo>> GetStatusFilters(StatusFiltersRequestDto input)
        {
            var result = _serviceResourceManager.GetStatusFilters(input.DeviceType);
            return Task.FromResult(result);
        }

        public Task<IList<TypeStatusFiltersInfo>> GetAllStatusFilters()
        {
            IList<TypeStatusFiltersInfo> results = new List<TypeStatusFiltersInfo>();

            // Only these twelve types get entries, each paired with its filters in this order.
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
            // UserId.Value throws when no user is logged in; TenantId stays null for a host user.
            RegisterNotificationMsg msg = new RegisterNotificationMsg
            {
                UserId = AbpSession.UserId.Value,
                NotifyInterval = input.NotifyInterval,
                DeviceUids = input.DeviceUids,
                TenantId = AbpSession.TenantId
            };
            // The registration message is sent and awaited, and nothing is returned to the caller.
            await NotificationServiceClient.RegisterForStatusChangedNotificationAsync(msg);
        }


    }
}
