/*
 * Keeps device status in the data store in line with event categories, looking up each incoming
 * event code by device type and code. A retained category stores the code while clearing the codes
 * it resets, whereas a non-retained one only clears them. One semaphore serialises UpdateStatus
 * and UpdateStatusAsync. Construction starts a background pass that records the startup state of
 * every controller that is not online.
 */
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    internal class StatusManager : IStatusService
    {
        private IStatusData _dataManager;

        private readonly ICachedManager _cachedManager = CachedManager.Instance;
        private SemaphoreSlim _semaphore;

        public StatusManager(IStatusData statusData)
        {
            _dataManager = statusData;
            _semaphore = new SemaphoreSlim(1, 1);
            // This call is not awaited, so the constructor returns before startup statuses are
            // written; that pass goes through UpdateStatus and waits on the same semaphore.
            _ = Task.Factory.StartNew(ProcessControllerInitialStatus);
        }

        private async Task ProcessControllerInitialStatus()
        {
            IList<PanelData> controllers = _dataManager.GetAllControllers();

            foreach (PanelData controller in controllers)
            {
                EventCode eventCode = EventCode.Online; //Default to online
                // Precedence is disabled, then inhibited comms, then halted comms; a disabled
                // controller is recorded as disabled whatever its comms type.
                if (controller.Enabled == false)
                {
                    eventCode = EventCode.DeviceDisabled;
                }
                else if (controller.CommsType == ControllerCommsType.Inhibited)
                {
                    eventCode = EventCode.FlagInhibitComms;
                }
                else if (controller.CommsType == ControllerCommsType.Halted)
                {
                    eventCode = EventCode.FlagHaltComms;
                }

                if (eventCode != EventCode.Online) //Default to online, no need to store that state
                {
                    IStatusInfo status = new StatusInfo
                    {
                        DeviceUid = controller.DeviceUid,
                        EventCode = eventCode,
                        TenantId = controller.TenantId,
                        ResourceText = $"E{eventCode}"
                    };
                    await UpdateStatus(status);
                }
            }
        }

        /// <summary>
        /// The permit is released on every path, including when the lookup or data calls throw.
        /// </summary>
        public async Task UpdateStatus(IStatusInfo statusInfo)
        {
            // The semaphore allows one holder and is not reentrant, so calling either update
            // method from inside the other would wait forever.
            await _semaphore.WaitAsync();
            try
            {
            var deviceType = UidHelper.GetDeviceType(statusInfo.DeviceUid);
            //Get clearance by comp cat
            var ccatKey = CachedManager.GetCCatKey(deviceType, statusInfo.EventCode);
            var ccatInfo = _cachedManager.GetCompCatInfo(ccatKey);
            // Codes with no category leave the status untouched.
            if (ccatInfo != null)
            {
                // A panel going offline is stored as inhibited comms, and its category object,
                // looked up under the offline key, is set to retain.
                if (deviceType == DeviceType.Panel && statusInfo.EventCode == EventCode.Offline)
                {
                    statusInfo.EventCode = EventCode.FlagInhibitComms; //Inhibited
                    statusInfo.ResourceText = $"E{statusInfo.EventCode}";
                    ccatInfo.RetainInStatus = true;
                }

                if (ccatInfo.RetainInStatus)
                {
                    List<EventCode> clampedEvents = new List<EventCode>(ccatInfo.ResetList); //Clone this so it's not the cached one;
                    clampedEvents.Add(statusInfo.EventCode);
                    await _dataManager.UpdateStatus(statusInfo, clampedEvents);
                }
                else
                {
                    _dataManager.ClearDeviceStatus(statusInfo.DeviceUid, ccatInfo.ResetList);
                }
            }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task UpdateStatusAsync(StatusInfoMsg statusInfoMsg)
        {
            await _semaphore.WaitAsync();
            try
            {
                var devInfo = _cachedManager.GetDeviceInfo(statusInfoMsg.DeviceUid);
                int? tenantId = devInfo.TenantId;
                var current = await GetDeviceStatusAsync(statusInfoMsg.DeviceUid);
                List<EventCode> addList = new List<EventCode>();
                foreach (int eventNumber in statusInfoMsg.EventCodes)
                {
                    EventCode eventCode = (EventCode)eventNumber;
                    // Codes already in the current status are skipped, except HaltComms, which is
                    // always processed again.
                    if (!current.Contains(eventCode) || eventCode == EventCode.HaltComms)
                    {
                        addList.Add(eventCode);
                    }
                }

                List<EventCode> ccatExcludeList = new List<EventCode>();
                List<EventCode> retainedList = new List<EventCode>();
                var deviceType = UidHelper.GetDeviceType(statusInfoMsg.DeviceUid);
                if (deviceType == DeviceType.DoorLock || deviceType == DeviceType.Reader)
                {
                    // Door locks and readers without a tenant default to tenant 1.
                    if (!tenantId.HasValue) //Valid for Single Site
                    {
                        tenantId = 1;
                    }
                }

                foreach (var eventCode in addList)
                {
                    //Get clearance by comp cat
                    var ccatKey = CachedManager.GetCCatKey(deviceType, eventCode);
                    var ccatInfo = _cachedManager.GetCompCatInfo(ccatKey);
                    if (ccatInfo != null)
                    {
                        // Exclusions accumulate over all added codes: every category's reset list,
                        // plus each retained code itself.
                        ccatExcludeList.AddRange(ccatInfo.ResetList);
                        if (ccatInfo.RetainInStatus)
                        {
                            ccatExcludeList.Add(eventCode);
                            retainedList.Add(eventCode);
                        }
                    }
                }

                if (retainedList.Count > 0 )
                {
                    foreach (EventCode eventCode in retainedList)
                    {
                        IStatusInfo status = new StatusInfo
                        {
                            EventCode = eventCode,
                            ResourceText = $"E{eventCode}",
                            DeviceUid = statusInfoMsg.DeviceUid,
                            TenantId = tenantId
                        };
                        // Only the first retained code receives the gathered exclusions, since the
                        // list is cleared after each call; with retained codes A (which resets B)
                        // and C, A is written with B, A, C and C with an empty list.
                        await _dataManager.UpdateStatus(status, ccatExcludeList);
                        ccatExcludeList.Clear();
                    }
                }
                else
                {
                    // With nothing retained, the gathered reset codes are cleared from the device.
                    _dataManager.ClearDeviceStatus(statusInfoMsg.DeviceUid, ccatExcludeList);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Reads without taking the semaphore; inside UpdateStatusAsync it runs while that method
        /// holds the lock, while other callers may read at any time.
        /// </summary>
        public Task<List<EventCode>> GetDeviceStatusAsync(string deviceUid)
        {            
            return _dataManager.GetDeviceStatusAsync(deviceUid);
        }
    }
}
