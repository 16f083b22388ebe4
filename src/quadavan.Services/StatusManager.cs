using System.Threading.Tasks;

using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

/// <summary>
/// Provides functionality to manage the status of a device
/// </summary>
internal class StatusManager : IStatusManager
{
    private IStatusData _dataManager;
    private SemaphoreSlim _semaphore;
    /// <summary>
    /// One cache instance is shared by every StatusManager and every worker.
    /// </summary>
    private readonly ICachedManager _cachedManager = CachedManager.Instance;

    /// <summary>
    /// Initializes a new instance of the <see cref="StatusManager"/> class.
    /// </summary>
    /// <param name="statusData">Provider for status data.</param>
    /// <param name="intialiseControllerStatus">Whether to store the initial status of all controllers.</param>
    public StatusManager(IStatusData statusData, bool intialiseControllerStatus = true)
    {
        _dataManager = statusData;
        // Serialises UpdateStatus and UpdateStatusAsync on this instance only.
        _semaphore = new SemaphoreSlim(1, 1);
        if (intialiseControllerStatus)
        {
            // Not awaited, so the constructor returns before the initial statuses are stored.
            // Those writes still queue on the semaphore through UpdateStatus.
            Task.Factory.StartNew(
                                ProcessControllerInitialStatus,
                                CancellationToken.None);
        }
    }

    /// <summary>
    /// Disabled takes precedence over comms type. Enabled controllers of any other comms type keep
    /// ACU_Online and are never written.
    /// </summary>
    private async Task ProcessControllerInitialStatus()
    {
        // Loop through all controllers and store the status
        var controllers = _dataManager.GetAllControllers();
        foreach (var controller in controllers)
        {
            EventCode status = EventCode.ACU_Online;

            if (controller.Enabled == false)
            {
                status = EventCode.EnrollCommsStatus_Disabled;
            }
            else if (controller.CommsType == ControllerCommsType.Okdio)
            {
                status = EventCode.EnrollCommsStatus_Online;
            }
            else if (controller.CommsType == ControllerCommsType.WmsSmartAcu)
            {
                status = EventCode.EnrollCommsStatus_IntegratedSiteReactivated;
            }

            if (status != EventCode.ACU_Online)
            {
                await UpdateStatus(new StatusUpdateMsg()
                {
                    DeviceUid = controller.DeviceUid,
                    EventCode = status,
                    TenantId = controller.TenantId,
                    // Resource text just used for translation
                    ResourceText = $"E{status}"
                });
            }
        }
    }

    /// <summary>
    /// Update status
    /// </summary>
    /// <param name="statusInfo">Status info</param>
    /// <returns></returns>
    public async Task UpdateStatus(IStatusInfo statusInfo)
    {
        await _semaphore.WaitAsync();
        try
        {
        var deviceType = UidHelper.GetDeviceType(statusInfo.DeviceUid);
        var key = CachedManager.GetCCatKey(deviceType, statusInfo.EventCode);
        // If there is no component category for this device type and code, the update is ignored,
        // including the service mode cache.
        var componentInfo = _cachedManager.GetCompCatInfo(key);
        if (componentInfo != null)
        {
            // Make sure we pick up time schedule status changes
            if (deviceType == DeviceType.Controller
                && statusInfo.EventCode == EventCode.DoorTimezone_Change)
            {
                // Map the status to online since that's what the OKDIO service will set it as
                statusInfo.EventCode = EventCode.EnrollCommsStatus_Online;
                // Rebuilt after the remap so the translation key matches the new code.
                statusInfo.ResourceText = $"E{statusInfo.EventCode}";
                // Forces the retain path so the remapped online status is stored.
                componentInfo.RetainInStatus = true;
            }

            if (componentInfo.RetainInStatus)
            {
                // Remove reset status, and add new status
                List<EventCode> resetStatus = new(componentInfo.ResetList);
                // The new code is added to the reset list, so any stored copy of it goes to the
                // data manager along with the states it replaces.
                resetStatus.Add(statusInfo.EventCode);

                await _dataManager.UpdateStatus(statusInfo, resetStatus);
            }
            else
            {
                // Remove any reset status
                _dataManager.ClearDeviceStatus(statusInfo.DeviceUid, componentInfo.ResetList);
            }

            // The service mode cache changes only for controllers, and only when the code has a
            // component category.
            if (deviceType == DeviceType.Controller)
            {
                // Make sure the cached service mode is up to date
                if (statusInfo.EventCode == EventCode.InServiceMode ||
                    statusInfo.EventCode == EventCode.OutServiceMode)
                {
                    // Update the cache
                    int controllerId = UidHelper.GetControllerId(statusInfo.DeviceUid);
                    _cachedManager.SetServiceMode(controllerId, statusInfo.EventCode == EventCode.InServiceMode);
                }
            }
        }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Update the given status info
    /// </summary>
    /// <param name="statusInfoMsg"></param>
    /// <returns></returns>
    public async Task UpdateStatusAsync(StatusInfoMsg statusInfoMsg)
    {
        await _semaphore.WaitAsync();
        try
        {
            // Locate device in cache first as fallback for status look-up
            var deviceInfo = _cachedManager.GetDeviceInfo(statusInfoMsg.DeviceUid);
            int? tenantId = deviceInfo.TenantId;
            List<EventCode> deviceStatusList = await GetDeviceStatusAsync(statusInfoMsg.DeviceUid);
            List<EventCode> updateStatusList = [];
            // Codes already stored are skipped, except OverrideEvent, which is applied every time.
            foreach (EventCode status in statusInfoMsg.EventCodes)
            {
                //Overridden Events should be updated
                if (!deviceStatusList.Contains(status) || status == EventCode.OverrideEvent)
                {
                    updateStatusList.Add(status);
                }
            }

            // To to eliminate unnecessary status updates in database
            // Delete status list from database
            List<EventCode> deleteStatusList = [];
            List<EventCode> retainStatusList = [];
            var deviceType = UidHelper.GetDeviceType(statusInfoMsg.DeviceUid);
            // Lifts and floor groups with no cached tenant fall back to tenant 1.
            if ((deviceType == DeviceType.Lift || deviceType == DeviceType.FloorGroup)
                && tenantId == null)
            {
                tenantId = 1;
            }
            foreach (EventCode eventCode in updateStatusList)
            {
                var cCatKey = CachedManager.GetCCatKey(deviceType, eventCode);
                var componentInfo = _cachedManager.GetCompCatInfo(cCatKey);
                if (componentInfo != null)
                {
                    // Remove any reset status.
                    deleteStatusList.AddRange(componentInfo.ResetList);

                    // Update status.
                    if(componentInfo.RetainInStatus)
                    {
                        // A retained code is also put in the delete list, so any stored copy is
                        // cleared before it is written.
                        deleteStatusList.Add(eventCode);
                        retainStatusList.Add(eventCode);
                    }
                }
            }
            // The whole delete list goes with the first retained code and is then emptied.
            // Example: A is retained with reset [X] and B is not retained with reset [Y]. This
            // gives one write of A with deletes [X, A, Y]. A second retained code would get an
            // empty list.
            if (retainStatusList.Count > 0)
            {
                // Update status.
                foreach (EventCode eventCode in retainStatusList)
                {
                    var updateMsg = new StatusUpdateMsg
                    {
                        EventCode = eventCode,
                        ResourceText = $"E{eventCode}",
                        DeviceUid = statusInfoMsg.DeviceUid,
                        TenantId = tenantId
                    };
                    await _dataManager.UpdateStatus(updateMsg, deleteStatusList);
                    deleteStatusList.Clear();
                }
            }
            else
            {
                // With nothing retained, only reset states are cleared and nothing new is stored.
                _dataManager.ClearDeviceStatus(statusInfoMsg.DeviceUid, deleteStatusList);
            }

        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Takes no lock, so UpdateStatusAsync can call it while holding the non-reentrant semaphore.
    /// </summary>
    public Task<List<EventCode>> GetDeviceStatusAsync(string deviceUid)
    {
        return _dataManager.GetDeviceStatusAsync(deviceUid);
    }
}
