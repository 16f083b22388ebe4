/*
 * Handles RAS-related COS types by reading a DGP number and a device number from the packet and
 * running one fixed sequence in GetEventCosInfo. That sequence resolves the device type, fills
 * common, area, user and DGP info, and for DGPs other than 16 folds OtherInfo into the device name
 * and writes that name into the device cache. It ends by building _rasLabel from the final name.
 * RasSpecialCos reuses the sequence with different byte offsets and its own user text.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Services.CosEvents
{
    [EventAttribute(CosType.RasBoltClosed, EventCode.BoltClosed)]
    [EventAttribute(CosType.RasBoltOpened, EventCode.BoltOpened)]
    [EventAttribute(CosType.RasLidClosed, EventCode.LidClosed)]
    [EventAttribute(CosType.RasLidOpened, EventCode.LidOpened)]
    [EventAttribute(CosType.RasMotorSealArmed, EventCode.MotorSealArmed)]
    [EventAttribute(CosType.RasMotorSealDisarmed, EventCode.MotorSealDisarmed)]
    [EventAttribute(CosType.RasMotorSealTampered, EventCode.MotorSealTampered)]
    [EventAttribute(CosType.RasRelockProtectionCleared, EventCode.RasRelockProtectionCleared)]
    [EventAttribute(CosType.RasRelockProtectionSet, EventCode.RasRelockProtectionSet)]
    [EventAttribute(CosType.RasMotorClosed, EventCode.MotorClosed)]
    [EventAttribute(CosType.RasMotorOpened, EventCode.MotorOpened)]
    [EventAttribute(CosType.RasFitterModeIn, EventCode.RasFitterModeIn)]
    [EventAttribute(CosType.RasFitterModeOut, EventCode.RasFitterModeOut)]
    [EventAttribute(CosType.RasSubcriptionExpired, EventCode.RasSubscriptionExpired)]
    [EventAttribute(CosType.RasSubcriptionReset, EventCode.RasSubscriptionReset)]
    [EventAttribute(CosType.RasLockingCyclesCleared, EventCode.RasLockingCyclesCleared)]
    [EventAttribute(CosType.RasLockingCycleStarted, EventCode.RasLockingCycleStarted)]
    [EventAttribute(CosType.RasLocalUserEnabled, EventCode.LocalUserEnabled)]
    [EventAttribute(CosType.RasLocalUserDisabled, EventCode.LocalUserDisabled)]
    [EventAttribute(CosType.BoltTamperIn, EventCode.BoltShort)]
    [EventAttribute(CosType.BoltTamperOut, EventCode.BoltShortIn)]
    [EventAttribute(CosType.RasBackupBatteryUnderVoltage, EventCode.BackupBatteryUnderVoltage)]
    [EventAttribute(CosType.RasBackupBatteryOk, EventCode.BackupBatteryOk)]
    [EventAttribute(CosType.RasUnlockAttemptByInvalidUser, EventCode.UnlockAttemptByInvalidUser)]
    [EventAttribute(CosType.RasFailedConfigurationSave, EventCode.FailedConfigurationSave)]
    internal class RasCos : BaseCosEvent, IEventCosHandler
    {
        // Set only at the end of GetEventCosInfo; protected so derived handlers can read it.
        protected string _rasLabel;
        // Codes that keep the device type as Ras on DGP 16 even when a device number is given.
        // OperationInvalidForToken and RemoteAccountSetup are listed here but are mapped to
        // RasSpecialCos.
        List<EventCode> _rasSpecificEvents;
        public RasCos(EventCode eventCode)
        {
            _eventCode = eventCode;
            _deviceType = DeviceType.Ras;
            _rasSpecificEvents = new List<EventCode>
                {
                    EventCode.BoltClosed,
                    EventCode.BoltOpened,
                    EventCode.LidClosed,
                    EventCode.LidOpened,
                    EventCode.MotorSealArmed,
                    EventCode.MotorSealDisarmed,
                    EventCode.MotorSealTampered,
                    EventCode.RasRelockProtectionCleared,
                    EventCode.RasRelockProtectionSet,
                    EventCode.MotorClosed,
                    EventCode.MotorOpened,
                    EventCode.RasFitterModeIn,
                    EventCode.RasFitterModeOut ,
                    EventCode.RasSubscriptionExpired,
                    EventCode.RasSubscriptionReset,
                    EventCode.OperationInvalidForToken,
                    EventCode.RemoteAccountSetup
                };
        }

        // Virtual so a derived handler can read the DGP and device numbers from other offsets;
        // here the DGP is byte 12 and the RAS number is byte 13.
        public virtual Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
        {
            var rasNumber = cosPacket[13];
            byte dgpNumber = cosPacket[12];
            return Task.FromResult(GetEventCosInfo(controllerId, dgpNumber, rasNumber, cosPacket));

        }
        protected EventCosInfo GetEventCosInfo(int controllerId, byte dgpNumber,int deviceNo, byte[] cosPacket)
        {
            // Runs first so _deviceType is settled before any later step reads it.
            GetDeviceType(controllerId, deviceNo, dgpNumber);

            DoCosInfo(controllerId, dgpNumber, deviceNo, cosPacket);
            
            AddAreaInfo(controllerId, cosPacket);
            AddUserInfo(controllerId, cosPacket);

            // DGP 0 gets no DGP info.
            if (dgpNumber != 0)
            {
                AddDgpInfo(controllerId, dgpNumber);
            }

            // Only for DGPs other than 16. A name of "Door 3" with OtherInfo "Zone A" becomes
            // "Zone A Door 3". The prefix is skipped when the name already contains that text, so
            // a repeat does not double it.
            if (dgpNumber != 16)
            {
                var deviceLabel = _eventCosInfo.DeviceName;
                if (!string.IsNullOrEmpty(_eventCosInfo.DeviceName) && 
                    !string.IsNullOrEmpty(_eventCosInfo.EventInfoData.OtherInfo) &&
                    !_eventCosInfo.DeviceName.Contains(_eventCosInfo.EventInfoData.OtherInfo))
                {
                    deviceLabel = _eventCosInfo.EventInfoData.OtherInfo + " " + _eventCosInfo.DeviceName;
                }

                // Finds the cached entry for this device and stores the combined label on it as
                // well as on the event.
                var deviceUid = GetDeviceUid(controllerId, dgpNumber, deviceNo);

                var cachedInfo = CachedManager.Instance.GetDeviceInfo(deviceUid);
                cachedInfo.Name = deviceLabel;
                _eventCosInfo.DeviceName = deviceLabel;

                // Cleared so the text folded into the name is not shown a second time.
                _eventCosInfo.EventInfoData.OtherInfo = "";
            }

            // Built last, from the final device name; the "added" subclasses build their own.
            _rasLabel = GetDeviceLabelForCos(controllerId, _eventCosInfo.DeviceName, _deviceType, deviceNo);

            return _eventCosInfo;
        }

        // Sets _deviceType from the DGP number, the event code and the device number.
        protected void GetDeviceType(int controllerId, int deviceNo, byte dgpNumber)
        {
            var dgpType = CachedManager.Instance.GetDgpType(controllerId, dgpNumber);

            // Any DGP other than 16, or DGP 16 when the cache types it as IoDgp, gives Unknown.
            if (dgpNumber != 16 || dgpType == DeviceType.IoDgp)
            {
                _deviceType = DeviceType.Unknown;
                return;
            }

            // On DGP 16, LocalUserEnabled with device 3 takes the cached RAS type for device 3,
            // while BoltOpened with device 3, or any code with device 0, stays Ras.
            if (!_rasSpecificEvents.Contains(_eventCode) && deviceNo != 0)
            {
                _deviceType = CachedManager.Instance.GetRasType(controllerId, deviceNo);
            }
            else
            {
                _deviceType = DeviceType.Ras;
            }
        }


    }
}
