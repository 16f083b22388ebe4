/*
 * Tracks controllers in service mode until an expiry time, both in memory and in PanelMode rows of
 * the custom map table. ProcessActivityEvent sends InServiceMode events to an upsert that sets a
 * new expiry, and OutServiceMode events to a delete that also resends device status actions. The
 * list is kept sorted by ExpiredTicks, so one one-shot timer, re-armed by AdjustActivateTimer
 * after each change, wakes at the earliest expiry and raises OutServiceMode for each controller
 * that is due. RunAsync must run first, because it creates the timer and reloads persisted
 * expiries.
 */
using Abp.Collections.Extensions;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace quadavan.Services
{
    internal class ServiceModeModule : ServiceModuleBase
    {

        private readonly ILogger _logger;
        /// <summary>
        /// One-shot timer with period 0, so it fires again only when AdjustActivateTimer schedules
        /// it.
        /// </summary>
        private Timer _trackingTimer;
        /// <summary>
        /// Sorted ascending by ExpiredTicks, because AdjustActivateTimer reads only element 0.
        /// </summary>
        private List<ServiceModeData> _serviceControllers;
        // Taken by the timer callback and the event paths around every use of the list.
        private readonly object _listLock = new object();
        public ServiceModeModule(ILogger logger)
        {
            _logger = logger;
            _serviceControllers=new List<ServiceModeData>();
        }

        public override async Task RunAsync()
        {
            // Due time 0 and period 0 fire the callback once, straight away. The field is set
            // before the load so that AdjustActivateTimer can re-arm the timer.
            _trackingTimer = new Timer(OnCheckForServiceDuration, null, 0, 0);
            await LoadServiceModeInProgress();
        }

        private void OnCheckForServiceDuration(object state)
        {
            lock (_listLock)
            {
                long currentTicks = DateTime.UtcNow.Ticks;
                // An entry is due when its expiry is at or before now. The query is lazy and is
                // enumerated inside the lock.
                var expiredList = _serviceControllers.Where(x=>x.ExpiredTicks<=currentTicks).Select(x=>x);
                if (!expiredList.IsNullOrEmpty())
                {
                    foreach (var item in expiredList)
                    {
                        // The event is raised without awaiting, so the lock is not held across the
                        // remote call. Each lambda captures its own item.
                        _ = Task.Run(async () =>
                        {
                            await EventServiceClient.UpdateControllerStatusEvent(item.ControllerId, EventCode.OutServiceMode);
                        });
                    }
                    _serviceControllers.RemoveAll(x => expiredList.Contains(x));
                }

                // Schedules the next earliest expiry. If nothing is left, the one-shot timer stays
                // idle.
                AdjustActivateTimer();
            }
        }

        /// <summary>
        /// Call this under _listLock on the sorted list. For example, an expiry 3 s ahead gives
        /// 30,000,000 ticks (100 ns each) for ConvertTickToMsec. An expiry already past arms the
        /// timer for 50 ms. An empty list leaves the timer unchanged.
        /// </summary>
        private void AdjustActivateTimer()
        {
            if (_serviceControllers.Count > 0)
            {
                var expiedTick = _serviceControllers.ElementAt(0).ExpiredTicks - DateTime.UtcNow.Ticks;
                int expiredMSec = expiedTick < 0 ? 50 : CommonHelper.ConvertTickToMsec(expiedTick);
                _trackingTimer.Change(expiredMSec, 0);
            }
        }

        /// <summary>
        /// DeviceAddress is used as the duration: it goes through ConvertMintueToTick and is added
        /// to the current UTC ticks. A null or non-positive value takes the out-of-service path
        /// instead. A repeated event for the same controller replaces its expiry rather than adding
        /// a second entry.
        /// </summary>
        private async Task ProcessInServiceModeEvent(EventCosInfo eventCosInfo)
        {

            if (eventCosInfo.DeviceAddress != null && eventCosInfo.DeviceAddress > 0)
            {
                long expiredTicks = CommonHelper.ConvertMintueToTick(eventCosInfo.DeviceAddress.Value) + DateTime.UtcNow.Ticks;
                ServiceModeData controller;
                lock (_listLock)
                {
                    controller = _serviceControllers.FirstOrDefault(x => x.ControllerId == eventCosInfo.ControllerId);
                    if (controller != null)
                    {
                        controller.ExpiredTicks = expiredTicks;
                    }
                    else
                    {
                        // ControllerId.Value throws if ControllerId is null; ProcessActivityEvent
                        // catches and logs that.
                        controller = new ServiceModeData()
                        {
                            ControllerId = eventCosInfo.ControllerId.Value,
                            ExpiredTicks = expiredTicks
                        };
                        _serviceControllers.Add(controller);
                    }
                }

                // The lock is released first because C# forbids await inside a lock. Until the
                // re-sort, the entry sits unsorted in the list.
                await CreateOrUpdateServiceMode(controller);
                lock (_listLock)
                {
                    // Ascending by ExpiredTicks, which restores the order after an insert or a
                    // changed expiry.
                    _serviceControllers.Sort(comparison: (x, y) =>
                    {
                        if (x.ExpiredTicks == y.ExpiredTicks)
                            return 0;
                        else if (x.ExpiredTicks <= y.ExpiredTicks)
                            return -1;
                        else return 1;
                    });
                    AdjustActivateTimer();
                }
            }
            else
            {
                await ProcessOutServiceModeEvent(eventCosInfo);
            }
        }

        /// <summary>
        /// Handles explicit OutServiceMode events and InServiceMode events with no positive
        /// duration. A null ControllerId throws, and ids of zero or less do nothing.
        /// </summary>
        private async Task ProcessOutServiceModeEvent(EventCosInfo eventCosInfo)
        {
            int controllerId = eventCosInfo.ControllerId.Value;
            if (controllerId > 0)
            {

                // Removes this controller's PanelMode row from UmsCustomMap, with both values
                // passed as SQL parameters.
                string SQL_QUERY = "delete from UmsCustomMap where MapType=@MapType and PrimaryId=@PrimaryId";
                object[] parms = new object[]
                {
                    new Microsoft.Data.SqlClient.SqlParameter("@MapType", ((int)MappingType.PanelMode)),
                    new Microsoft.Data.SqlClient.SqlParameter("@PrimaryId", eventCosInfo.ControllerId.Value),
                };


                using (var db = quadavanServiceDbContext.CreateDbContext())
                {
                    await db.Database.ExecuteSqlRawAsync(SQL_QUERY, parms);
                    await db.SaveChangesAsync();
                }

                lock (_listLock)
                {
                    // The entry may already be gone, for example after the timer expired it. The
                    // timer is re-armed only when something was removed.
                    var serviceData = _serviceControllers.FirstOrDefault(x => x.ControllerId == controllerId);
                    if (serviceData != null)
                    {
                        _serviceControllers.Remove(serviceData);
                        _serviceControllers.Sort(comparison: (x, y) =>
                        {
                            if (x.ExpiredTicks == y.ExpiredTicks)
                                return 0;
                            else if (x.ExpiredTicks <= y.ExpiredTicks)
                                return -1;
                            else return 1;
                        });
                        AdjustActivateTimer();
                    }
                }

                // Runs whether or not the controller was tracked.
                await RefreshControllerAlarms(controllerId);

            }
        }

        /// <summary>
        /// Collects the uids of the controller and its direct children that are not deleted and
        /// have Type below NotDefined. TcUtility.ParseUpdateStatusDeviceActions turns them into
        /// actions, and each action is sent in its own DeviceActionMsg, awaited one at a time.
        /// </summary>
        private async Task RefreshControllerAlarms(int controllerId)
        {

            using (var db = quadavanServiceDbContext.CreateDbContext())
            {

                var uidList = await db.Devices.Where(dev => (int)dev.Type < (int)DeviceType.NotDefined && (dev.Id == controllerId || dev.ParentId == controllerId)
                                && dev.IsDeleted == false).Select(dev => dev.DeviceUid).ToListAsync();

                List<DeviceCommandAction> deviceActionList = new List<DeviceCommandAction>();
                deviceActionList.AddRange(TcUtility.ParseUpdateStatusDeviceActions(uidList));

                foreach (var ac in deviceActionList)
                {
                    await PanelCommsServiceClient.DeviceActionRequestAsync(new DeviceActionMsg()
                    {
                        ControllerId = controllerId,
                        Actions = new List<DeviceCommandAction>() { ac },
                        TimeStamped = DateTime.UtcNow.Ticks
                    });
                }

            }

        }

        /// <summary>
        /// Rebuilds the list from PanelMode rows that have a DateTime1 and a panel that is not
        /// deleted. The composite join key puts the map type test into the join condition. Ordering
        /// by DateTime1 gives the sorted order, and its ticks are compared with UTC ticks, as
        /// CreateOrUpdateServiceMode writes them.
        /// </summary>
        private async Task LoadServiceModeInProgress()
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {

                var eventList = await (from panel in db.Devices
                                       join map in db.CustomMaps on new { Id = panel.Id, Matched = true } equals new { Id = map.PrimaryId, Matched = (int)map.MapType == (int)MappingType.PanelMode }
                                       where !panel.IsDeleted && map.DateTime1 != null
                                       orderby map.DateTime1
                                       select new ServiceModeData
                                       {
                                           ControllerId = panel.Id,
                                           ExpiredTicks = map.DateTime1.Value.Ticks
                                       }).ToListAsync();
                lock (_listLock)
                {
                    _serviceControllers = eventList;
                    AdjustActivateTimer();
                }
            }

        }

        /// <summary>
        /// Updates the first PanelMode row for the controller or adds one. DateTime1 holds the
        /// expiry ticks as a UTC time.
        /// </summary>
        private async Task CreateOrUpdateServiceMode(ServiceModeData serviceModeData)
        {
            using (var db = quadavanServiceDbContext.CreateDbContext())
            {
                var data = await db.CustomMaps.FirstOrDefaultAsync(x => x.MapType == MappingType.PanelMode && x.PrimaryId == serviceModeData.ControllerId);
                DateTime dateTime1 = new DateTime(serviceModeData.ExpiredTicks, DateTimeKind.Utc);
                if (data != null)
                {

                    data.DateTime1 = dateTime1;
                    db.CustomMaps.Update(data);
                }
                else
                {
                    data = new CustomMap()
                    {
                        DateTime1 = dateTime1,
                        PrimaryId = serviceModeData.ControllerId,
                        MapType = MappingType.PanelMode,
                        CreationTime = DateTime.UtcNow,

                    };
                    await db.CustomMaps.AddAsync(data);
                }

                await db.SaveChangesAsync();
            }

        }

        /// <summary>
        /// Only InServiceMode and OutServiceMode are handled; other codes are ignored. Any
        /// exception is logged as a warning with its message and is not rethrown.
        /// </summary>
        public async Task ProcessActivityEvent(EventCosInfo requestInfoMsg)
        {
            try
            {

                if (requestInfoMsg.EventCode == EventCode.InServiceMode)
                {
                    await ProcessInServiceModeEvent(requestInfoMsg);
                }
                else if (requestInfoMsg.EventCode == EventCode.OutServiceMode)
                {
                    await ProcessOutServiceModeEvent(requestInfoMsg);
                }

            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Service mode module failed to ProcessActivityEvent {ex.Message}");
            }
        }

    }
}
