/*
 * Turns a controller's change-of-state packet for DGP, sub-device and controller events into an
 * EventCosInfo. ParseCosInfoAsync reads the parent DGP from byte 12 and the sub-DGP number from
 * byte 13, then picks a device type from the cached DGP types and runs the shared parse. It
 * relabels sub-devices and adds area data, then adds either CPU restart reason codes or user data.
 * _parentDgp and _deviceType are instance fields filled during a parse and read by the UID,
 * controller-check and labelling helpers, so _parentDgp must be set before SetDgpDeviceType runs.
 */
using quadavan.ServiceCore.Interfaces;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.CosEvents;

[Event(CosType.SubDeviceCommunicationFault, EventCode.SubDeviceCommunicationFault)]
[Event(CosType.SubDeviceCommunicationRestored, EventCode.SubDeviceCommunicationRestored)]
[Event(CosType.InputFaultFromSubDevice, EventCode.InputFaultFromSubDevice)]
[Event(CosType.InputRestoredFromSubDevice, EventCode.InputRestoredFromSubDevice)]
[Event(CosType.OutputFailedOnSubDevice, EventCode.OutputFailedOnSubDevice)]
[Event(CosType.OutputRestoredOnSubDevice, EventCode.OutputRestoredOnSubDevice)]
[Event(CosType.DoorFaultOnSubDevice, EventCode.DoorFaultOnSubDevice)]
[Event(CosType.DoorRestoredOnSubdevice, EventCode.DoorRestoredOnSubdevice)]
[Event(CosType.ExpanderDeviceTamperOpen, EventCode.ExpanderDeviceTamperOpen)]
[Event(CosType.ExpanderDeviceTamperSecured, EventCode.ExpanderDeviceTamperSecured)]
[Event(CosType.MainsFail, EventCode.MainsFail)]
[Event(CosType.MainsRestore, EventCode.MainsRestore)]
[Event(CosType.LowBatteryOnSubDevice, EventCode.LowBatteryOnSubDevice)]
[Event(CosType.LowBatteryRestoreOnSubDevice, EventCode.LowBatteryRestoreOnSubDevice)]
[Event(CosType.SubdeviceSupplyFailure, EventCode.SubdeviceSupplyFailure)]
[Event(CosType.SubdeviceSupplyRestored, EventCode.SubdeviceSupplyRestored)]
[Event(CosType.CpuRestartReasonCodes, EventCode.CpuRestartReasonCodes)]
[Event(CosType.SubDeviceDatalinkLost, EventCode.SubDeviceDatalinkLost)]
[Event(CosType.SubDeviceDatalinkRestored, EventCode.SubDeviceDatalinkRestored)]
[Event(CosType.CommsPathRestored, EventCode.CommsPathRestored)]
[Event(CosType.CommsPathNotAvailable, EventCode.CommsPathNotAvailable)]
[Event(CosType.CpuRestartInErrorCondition, EventCode.CpuRestartInErrorCondition)]
[Event(CosType.CpuRestartInMode2, EventCode.CpuRestartInMode2)]
[Event(CosType.ExpanderCommsNotAvailable, EventCode.ExpanderCommsNotAvailable)]
[Event(CosType.ExpanderCommsRestored, EventCode.ExpanderCommsRestored)]
[Event(CosType.EaxBusFailedToSync, EventCode.EaxBusFailedToSync)]
[Event(CosType.EaxBusSyncRestored, EventCode.EaxBusSyncRestored)]
[Event(CosType.ExpanderUnableToCommandDevice, EventCode.ExpanderUnableToCommandDevice)]
[Event(CosType.ExpanderAbleToCommandDevice, EventCode.ExpanderAbleToCommandDevice)]
[Event(CosType.DcuMpuNoAccessToDpu, EventCode.DcuMpuNoAccessToDpu)]
[Event(CosType.DcuMpuAccessGainedToDpu, EventCode.DcuMpuAccessGainedToDpu)]
[Event(CosType.ExpanderDeviceFault, EventCode.ExpanderDeviceFault)]
[Event(CosType.ExpanderDeviceFaultRestored, EventCode.ExpanderDeviceFaultRestored)]
[Event(CosType.LctrlCommsFailDoorFault, EventCode.LctrlCommsFailDoorFault)]
[Event(CosType.LctrlCommsRestoredDoorFaultFixed, EventCode.LctrlCommsRestoredDoorFaultFixed)]
[Event(CosType.LctrlCommsFailedFailSafeMode, EventCode.LctrlCommsFailedFailSafeMode)]
[Event(CosType.LctrlCommsFailedFailSecureMode, EventCode.LctrlCommsFailedFailSecureMode)]
[Event(CosType.LctrlCommsRestoredFailSafeEnded, EventCode.LctrlCommsRestoredFailSafeEnded)]
[Event(CosType.LctrlCommsRestoredFailSecureEnded, EventCode.LctrlCommsRestoredFailSecureEnded)]
[Event(CosType.MiFareReaderInputAuxFailure, EventCode.MiFareReaderInputAuxFailure)]
[Event(CosType.MiFareReaderInputAuxRestore, EventCode.MiFareReaderInputAuxRestore)]
[Event(CosType.MiFareReaderInputDuressFailure, EventCode.MiFareReaderInputDuressFailure)]
[Event(CosType.MiFareReaderInputDuressRestore, EventCode.MiFareReaderInputDuressRestore)]
[Event(CosType.DataLinkAverageResponseTimer, EventCode.DataLinkAverageResponseTimer)]
[Event(CosType.DataLinkMinResponseTimer, EventCode.DataLinkMinResponseTimer)]
[Event(CosType.DataLinkMaxResponseTimer, EventCode.DataLinkMaxResponseTimer)]
internal class DgpCos : BaseCosEvent, IEventCosHandler
{
    // Discovery UltraSync path numbers
    public const int DiscoveryUltraSyncPreferedPath = 12;
    // Together with path 12 above, the path-used handler gives this number a fixed UltraSync name
    // instead of a cached datalink name.
    public const int DiscoveryUltraSyncAlternatePath = 13;
    // Taken from the packet at the start of each parse and 0 until then, so the UID and type
    // helpers only give meaningful answers after a packet has been read.
    protected int _parentDgp = 0;

    public DgpCos(EventCode eventCode) { this._eventCode = eventCode; }

    protected bool IsControllerEvent(int deviceNo)
    {
        // Parent 0x10 with device 0 is the controller itself, while parent 0x10 with device 3 is a
        // sub-device under it.
        return _parentDgp == 0x10 && deviceNo == 0;
    }

    // A networked MIFARE data unit gets a UID built from both the parent DGP and the device
    // number. A controller event, or a Controller device type, uses the Controller type with the
    // controller id as its number. Everything else falls back to the base UID.
    protected override string GetDeviceUid(int controllerId, int deviceNo)
    {
        if (_deviceType == DeviceType.MifareDataUnitNetworked)
        {
            return UidHelper.BuildDeviceUid(_deviceType, controllerId, _parentDgp, deviceNo);
        }

        if (IsControllerEvent(deviceNo) || _deviceType == DeviceType.Controller)
        {
            return UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
        }

        return base.GetDeviceUid(controllerId, deviceNo);
    }

    public virtual Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        int subDgpType = TcUtility.GetByte(cosPacket, 13); // 0 subDgpType indicates device type Dgp or Idf16
        // Read before SetDgpDeviceType, because that method and IsControllerEvent both compare
        // against it.
        _parentDgp = TcUtility.GetByte(cosPacket, 12);

        // Sets _deviceType, which GetDeviceUid reads, so it must come before the labelling step
        // that builds a UID.
        SetDgpDeviceType(controllerId, subDgpType);
        // Parent 5 with sub 0 gives device 5, while parent 0x10 with sub 3 gives device 3.
        int deviceNo = subDgpType == 0 ? _parentDgp : subDgpType;

        ParseCosInfo(controllerId, deviceNo, cosPacket);

        // Only sub-devices are relabelled; a parent DGP keeps the name from the shared parse.
        if (subDgpType != 0)
        {
            DoSubDgpLabel(controllerId, deviceNo);
        }

        AddAreaInfo(controllerId, cosPacket);

        // Restart events carry three reason bytes in place of user data, so exactly one of the two
        // additions runs.
        if (_eventCode == EventCode.CpuRestartReasonCodes)
        {
            AddCpuRestartReasonCodes(cosPacket);
        }
        else
        {
            AddUserInfo(controllerId, cosPacket);
        }

        return Task.FromResult(_eventCosInfo);
    }

    // Swaps the event's device name for the sub-DGP label only when a name exists and does not
    // already contain the parent DGP's name; an empty name is left as it is. The label is set on
    // the cached device info for the UID as well as on the event.
    protected void DoSubDgpLabel(int controllerId, int deviceNo)
    {
        string parentDgpName = GetDgpName(controllerId, _parentDgp);
        if (!string.IsNullOrEmpty(_eventCosInfo.DeviceName) && !_eventCosInfo.DeviceName.Contains(parentDgpName))
        {
            string subDeviceLabel = GetDgpSubDgpLabel(controllerId, _parentDgp, deviceNo);
            string uid = GetDeviceUid(controllerId, deviceNo);

            CachedManager.Instance.GetDeviceInfo(uid).Name = subDeviceLabel;
            _eventCosInfo.DeviceName = subDeviceLabel;
        }
    }

    // A controller event becomes ControllerNAC when the cached parent type is NAC, and Controller
    // otherwise. A sub-device under a NAC parent, or under any parent other than 0x10, is a
    // networked MIFARE data unit; for example, parent 3 with sub 2. A sub-device under a non-NAC
    // 0x10 parent takes its own cached type. In the remaining cases the parent's cached type is
    // used, or the sub number's type when the parent is 0. An UnKnown result in the last two cases
    // becomes MifareDataUnitIDF16.
    protected void SetDgpDeviceType(int controllerId, int subDgpNo)
    {
        DeviceType parentDgpType = CachedManager.Instance.GetDgpType(controllerId, _parentDgp);
        if (IsControllerEvent(subDgpNo))
        {
            _deviceType = parentDgpType == DeviceType.ControllerNAC ? DeviceType.ControllerNAC : DeviceType.Controller;
            return;
        }

        if (subDgpNo != 0 && _parentDgp > 0)
        {
            if (parentDgpType == DeviceType.ControllerNAC || _parentDgp != 0x10)
            {
                _deviceType = DeviceType.MifareDataUnitNetworked;
                return;
            }

            if (_parentDgp == 0x10)
            {
                _deviceType = CachedManager.Instance.GetDgpType(controllerId, subDgpNo);
                if (_deviceType == DeviceType.UnKnown)
                {
                    _deviceType = DeviceType.MifareDataUnitIDF16;
                    return;
                }
            }
        }
        else
        {
            _deviceType = CachedManager.Instance.GetDgpType(controllerId, subDgpNo == 0 ? _parentDgp : subDgpNo);
            if (_deviceType == DeviceType.UnKnown)
            {
                _deviceType = DeviceType.MifareDataUnitIDF16;
            }
        }
    }

    // Writes the three bytes as decimals, so 1, 0 and 255 give "reason codes: 1.0.255", replacing
    // any earlier OtherInfo.
    private void AddCpuRestartReasonCodes(byte[] cosPacket)
    {
        // Extract the three reason code bytes starting at offset 15
        byte reasonCode1 = TcUtility.GetByte(cosPacket, 15);
        byte reasonCode2 = TcUtility.GetByte(cosPacket, 16);
        byte reasonCode3 = TcUtility.GetByte(cosPacket, 17);

        // Format as "reason codes: X.Y.Z"
        string otherInfo = $"reason codes: {reasonCode1}.{reasonCode2}.{reasonCode3}";
        _eventCosInfo.EventInfoData.OtherInfo = otherInfo;
    }

    // True when the cache reports the current parent DGP as ControllerNAC; it reads _parentDgp, so
    // it reflects the most recently parsed packet.
    protected bool IsNacController(int controllerId)
    {
        return CachedManager.Instance.GetDgpType(controllerId, _parentDgp) == DeviceType.ControllerNAC;
    }

}
