/*
 * Base handler for DGP and sub-DGP events and the parent of the other DGP handlers. ParseCosInfo
 * reads the parent DGP from byte 12 and the sub-DGP from byte 13. It then sets the device type
 * from the cache through SetDgpDeviceType, parses with the sub-DGP number (or the parent number
 * when that is 0), and relabels sub-DGPs. It adds area info, then restart reason codes for
 * DgpAcFail or user info for every other event. _parentDgp is shared with subclasses and read by
 * GetDeviceUid, IsControllerEvent and IsNacController, so it must be set from the packet before
 * any of them is used.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

// DGP event could be DGP or sub-DGP

[Event(CosType.DgpRestart, EventCode.DgpRestart)]
[Event(CosType.DgpAcRestored, EventCode.DgpAcRestored)]
[Event(CosType.DgpAcFail, EventCode.DgpAcFail)]
[Event(CosType.DgpBatteryFail, EventCode.DgpBatteryFail)]
[Event(CosType.DgpSubDgpCommsFail, EventCode.DgpSubDgpCommsFail)]
[Event(CosType.DgpSubDgpCommsOk, EventCode.DgpSubDgpCommsOk)]
[Event(CosType.DgpBusTroubleFail, EventCode.DgpBusTroubleFail)]
[Event(CosType.DgpBusTroubleOk, EventCode.DgpBusTroubleOk)]
[Event(CosType.DgpTamperFail, EventCode.DgpTamperFail)]
[Event(CosType.DgpTamperOk, EventCode.DgpTamperOk)]
[Event(CosType.DgpLowBatteryFail, EventCode.DgpLowBatteryFail)]
[Event(CosType.DgpLowBatteryOk, EventCode.DgpLowBatteryOk)]
[Event(CosType.DgpExpanderFail, EventCode.DgpExpanderFail)]
[Event(CosType.DgpExpanderOk, EventCode.DgpExpanderOk)]
[Event(CosType.UnlockNTimeSection, EventCode.UnlockNTimeSection)]
[Event(CosType.NtimeSectionLocked, EventCode.NtimeSectionLocked)]
[Event(CosType.ChangeToNormalMode, EventCode.ChangeToNormalMode)]
[Event(CosType.ChangeToSecureMode, EventCode.ChangeToSecureMode)]
[Event(CosType.DgpOutputLockButtonOperated, EventCode.DgpOutputLockButtonOperated)]
[Event(CosType.DgpOutputUnlockButtonOperated, EventCode.DgpOutputUnlockButtonOperated)]
[Event(CosType.NDeviceArmed, EventCode.NDeviceArmed)]
[Event(CosType.NDeviceDisarmed, EventCode.NDeviceDisarmed)]
[Event(CosType.DgpForcedAccessOn, EventCode.DgpForcedAccessOn)]
[Event(CosType.DgpForcedAccessOff, EventCode.DgpForcedAccessOff)]
[Event(CosType.HardwareInput, EventCode.HardwareInput)]
[Event(CosType.HardwareTamperInput, EventCode.HardwareTamperInput)]
[Event(CosType.SoftwareInput, EventCode.SoftwareInput)]
[Event(CosType.LevelTriggerInput, EventCode.LevelTriggerInput)]
[Event(CosType.DgpCameraHitEntered, EventCode.DgpCameraHitEntered)]
[Event(CosType.DgpCameraHitExited, EventCode.DgpCameraHitExited)]
[Event(CosType.DgpCameraActionEntered, EventCode.DgpCameraActionEntered)]
[Event(CosType.DgpCameraActionExited, EventCode.DgpCameraActionExited)]
[Event(CosType.MinimiserFail, EventCode.MinimiserFail)]
[Event(CosType.MinimiserOk, EventCode.MinimiserOk)]
[Event(CosType.SEDFail, EventCode.SEDFail)]
[Event(CosType.SEDOk, EventCode.SEDOk)]
[Event(CosType.Lift4Entred, EventCode.CarCallFloor1)]
[Event(CosType.Lift4Exited, EventCode.CarCallFloor1Exited)]
[Event(CosType.Lift5Entred, EventCode.CarCallFloor2)]
[Event(CosType.Lift5Exited, EventCode.CarCallFloor2Exited)]
[Event(CosType.Lift6Entred, EventCode.CarCallFloor3)]
[Event(CosType.Lift6Exited, EventCode.CarCallFloor3Exited)]
[Event(CosType.Lift7Entred, EventCode.CarCallFloor4)]
[Event(CosType.Lift7Exited, EventCode.CarCallFloor4Exited)]
[Event(CosType.DgpMngOih, EventCode.DgpExOptionsOIHEntered)]
[Event(CosType.DgpMngOihExit, EventCode.DgpExOptionsOIHExited)]
internal class DgpCos : BaseCosEvent, IEventCosHandler
{
    public const int DiscoveryUltraSyncPreferedPath = 12;
    public const int DiscoveryUltraSyncAlternatePath = 13;

    protected int _parentDgp;

    public DgpCos(EventCode eventCode)
    {
        _eventCode = eventCode;
    }

    // True only for the controller itself: the parent is the controller and the device number is
    // 0.
    protected bool IsControllerEvent(int deviceNo)
    {
        return _parentDgp == (int)DeviceTypeInfo.Controller && deviceNo == 0;
    }

    // There are three cases. A non-controller parent or a SubDgp type gives a four-part UID, so
    // parent 3 and device 2 give BuildDeviceUid(type, controllerId, 3, 2). A controller event or
    // the Controller type gives the controller UID built from controllerId. Anything else falls to
    // the base rule.
    protected override string GetDeviceUid(int controllerId, int deviceNo)
    {
        if (_parentDgp != (int)DeviceTypeInfo.Controller || _deviceType == DeviceType.SubDgp)
        {
            return UidHelper.BuildDeviceUid(_deviceType, controllerId, _parentDgp, deviceNo);
        }
        else if (IsControllerEvent(deviceNo) || _deviceType == DeviceType.Controller)
        {
            return UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
        }
        return base.GetDeviceUid(controllerId, deviceNo);
    }

    public virtual EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        var subDgp = cosPacket.GetByte(13);
        _parentDgp = cosPacket.GetByte(12);

        // The device type must be set before the base parse so that UID building sees it.
        SetDgpDeviceType(controllerId, subDgp);

        // Holds a device number, not a type. Parent 5 with sub-DGP 0 gives 5; parent 5 with
        // sub-DGP 2 gives 2.
        var tmpDeviceType = subDgp == 0 ? _parentDgp : subDgp;
        ParseCosInfo(controllerId, tmpDeviceType, cosPacket);
        if (subDgp != 0)
        {
            DoSubDgpLabel(controllerId, tmpDeviceType);
        }

        AddAreaInfo(controllerId, cosPacket);

        // DgpAcFail carries reason codes in OtherInfo instead of user info.
        if (_eventCode == EventCode.DgpAcFail)
        {
            AddCpuRestartReasonCodes(cosPacket);
        }
        else
        {
            AddUserInfo(controllerId, cosPacket);
        }
        return _eventCosInfo;
    }

    // Relabels only when the event already has a device name that does not contain the parent
    // DGP's name. In that case both the event and the cached device entry take the sub-DGP label.
    protected void DoSubDgpLabel(int controllerId, int deviceNo)
    {
        // Use the sub-DGP label unless the device name already holds the DGP name
        var dgpName = GetDgpName(controllerId, _parentDgp);
        if (!string.IsNullOrEmpty(_eventCosInfo.DeviceName) && !_eventCosInfo.DeviceName.Contains(dgpName))
        {
            var label = GetDgpSubDgpLabel(controllerId, _parentDgp, deviceNo);
            var subDgpUid = GetDeviceUid(controllerId, deviceNo);
            // Writing into the cached entry means later lookups of this sub-DGP return the label.
            CachedManager.Instance.GetDeviceInfo(subDgpUid).Name = label;
            _eventCosInfo.DeviceName = label;
        }
    }

    // There are three cases. For the controller itself, the type is NacController or Controller,
    // following the parent's cached type. For a nonzero sub-DGP under a positive parent, the type
    // is generic SubDgp when the parent is NAC or not the controller; otherwise the sub-DGP number
    // is looked up. In the remaining case the parent number (or the sub-DGP number) is looked up.
    // Any NA lookup falls back to SubDgpOnboard.
    protected void SetDgpDeviceType(int controllerId, int subDgpNo)
    {
        var dgpType = CachedManager.Instance.GetDgpType(controllerId, _parentDgp);
        if (IsControllerEvent(subDgpNo))
        {
            _deviceType = dgpType == DeviceType.NacController ? DeviceType.NacController : DeviceType.Controller;
        }
        else if (subDgpNo != 0 && _parentDgp > 0)
        {
            // We don't have reliable way to determine subDgp type based on subDgpNumber
            // For NAC controller
            // Instead, we need to set as generic type if it is NAC, otherwise need query dgp type based on subDgpNo
            if (dgpType == DeviceType.NacController || _parentDgp != (int)DeviceTypeInfo.Controller)
            {
                _deviceType = DeviceType.SubDgp;
            }
            else if (_parentDgp == (int)DeviceTypeInfo.Controller) // for MX and V8 controller
            {
                // sub-dgp send event using DGP number if it is alone, otherwise it is onboard sub-dgp
                _deviceType = CachedManager.Instance.GetDgpType(controllerId, subDgpNo);
                if (_deviceType == DeviceType.NA)
                {
                    _deviceType = DeviceType.SubDgpOnboard;
                }
            }
        }
        else
        {
            // With subDgpNo 0 this is a lookup of the parent DGP itself.
            _deviceType = CachedManager.Instance.GetDgpType(controllerId, subDgpNo == 0 ? _parentDgp : subDgpNo);
            if (_deviceType == DeviceType.NA)
            {
                _deviceType = DeviceType.SubDgpOnboard;
            }
        }
    }

    // Bytes 15 to 17 are joined with dots, so 1, 0 and 4 give "reason codes: 1.0.4". The result
    // replaces OtherInfo.
    private void AddCpuRestartReasonCodes(byte[] cosPacket)
    {
        var code1 = cosPacket.GetByte(15);
        var code2 = cosPacket.GetByte(16);
        var code3 = cosPacket.GetByte(17);
        var reasonCode = $"reason codes: {code1}.{code2}.{code3}";

        _eventCosInfo.EventInfoData.OtherInfo = reasonCode;
    }

    // Reads _parentDgp, so it only gives a meaningful answer after the packet's parent has been
    // stored.
    protected bool IsNacController(int controllerId)
    {
        return CachedManager.Instance.GetDgpType(controllerId, _parentDgp) == DeviceType.NacController;
    }
}
