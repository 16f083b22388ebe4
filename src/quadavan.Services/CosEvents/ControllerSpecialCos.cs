/*
 * Handles controller-level events. Each handler parses with DeviceTypeInfo.Controller as the
 * device number and adds area info. The overridden GetDeviceUid builds the UID from controllerId
 * alone, so every event lands on the controller device. The subclasses repeat these steps rather
 * than calling the base, then add camera text, user info, or DGP and sub-DGP info.
 */
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.RestartWatchDog, EventCode.RestartWatchDog)]
[Event(CosType.PanelPsuSwitch2a, EventCode.PanelPsuSwitch2a)]
[Event(CosType.PanelPsuSwitch2b, EventCode.PanelPsuSwitch2b)]
[Event(CosType.PanelPfailEntered, EventCode.PanelPfailEntered)]
[Event(CosType.PanelPfailExited, EventCode.PanelPfailExited)]
[Event(CosType.PanelEfailEntered, EventCode.PanelEfailEntered)]
[Event(CosType.PanelEfailExited, EventCode.PanelEfailExited)]
[Event(CosType.PanelDfailEntered, EventCode.PanelDfailEntered)]
[Event(CosType.PanelDfailExited, EventCode.PanelDfailExited)]
[Event(CosType.PanelCfailEntered, EventCode.PanelCfailEntered)]
[Event(CosType.PanelCfailExited, EventCode.PanelCfailExited)]
[Event(CosType.ControllerPhotoEntered, EventCode.ControllerPhotoEntered)]
internal class ControllerSpecialCos : BaseCosEvent, IEventCosHandler
{
    public ControllerSpecialCos(EventCode eventCode)
    {
        _eventCode = eventCode;
        // The device type is fixed here and nothing in these classes changes it later.
        _deviceType = DeviceType.Controller; // Controller only event
    }

    /// <summary>
    /// Subclasses override this and repeat its two steps, so a change here does not reach them.
    /// </summary>
    public virtual EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        ParseCosInfo(controllerId, (int)DeviceTypeInfo.Controller, cosPacket);

        AddAreaInfo(controllerId, cosPacket);

        return _eventCosInfo;
    }

    /// <summary>
    /// deviceNo is ignored, so every handler here gets the controller UID, including
    /// ControllerSpecialCosWithSubDgp, which passes a DGP number.
    /// </summary>
    protected override string GetDeviceUid(int controllerId, int deviceNo)
    {
        return UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controllerId);
    }
}

[Event(CosType.CameraHitEntered, EventCode.CameraHitEntered)]
[Event(CosType.PanelCameraHitEntered, EventCode.PanelCameraHitEntered)]
[Event(CosType.CameraActionEntered, EventCode.CameraActionEntered)]
[Event(CosType.ControllerCameraHitEntered, EventCode.ControllerCameraHitEntered)]
internal class ControllerSpecialCameraCos : ControllerSpecialCos
{
    public ControllerSpecialCameraCos(EventCode eventCode) : base(eventCode)
    {
    }
    public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        ParseCosInfo(controllerId, (int)DeviceTypeInfo.Controller, cosPacket);
        AddAreaInfo(controllerId, cosPacket);

        // The camera number comes from byte 13, so 4 gives "Camera 4". Setting it after
        // AddAreaInfo replaces any OtherInfo set earlier.
        var cameraId = cosPacket.GetByte(13);

        _eventCosInfo.EventInfoData.OtherInfo = $"Camera {cameraId}";

        return _eventCosInfo;
    }
}


[Event(CosType.PanelDuressEntered, EventCode.PanelDuressEntered)]
[Event(CosType.PanelDuressExited, EventCode.PanelDuressExited)]
[Event(CosType.PanelAlarmPassTwice, EventCode.PanelAlarmPassTwice)]
internal class ControllerSpecialCosWithUser : ControllerSpecialCos
{
    public ControllerSpecialCosWithUser(EventCode eventCode) : base(eventCode)
    {
    }

    public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        ParseCosInfo(controllerId, (int)DeviceTypeInfo.Controller, cosPacket);

        AddAreaInfo(controllerId, cosPacket);

        // User info is added last, after the area info.
        AddUserInfo(controllerId, cosPacket);

        return _eventCosInfo;
    }
}

[Event(cosType: CosType.ControllerChipReady, EventCode.PanelDownloadSuccess)]
[Event(cosType: CosType.PanelTimerRunning, EventCode.ScheduleStartedEvent)]
internal class ControllerSpecialCosWithSubDgp : ControllerSpecialCos
{
    public ControllerSpecialCosWithSubDgp(EventCode eventCode) : base(eventCode)
    {
    }

    public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        // DGP and sub-DGP numbers sit at bytes 17 and 18 here. dgpNo is the device number for the
        // parse, but the UID stays the controller's.
        var dgpNo = cosPacket.GetByte(17);
        ParseCosInfo(controllerId, dgpNo, cosPacket);

        AddAreaInfo(controllerId, cosPacket);

        var subDgpNo = cosPacket.GetByte(18);
        // Runs even when the sub-DGP number is 0.
        AddDgpSubDgpInfo(controllerId, dgpNo, subDgpNo);
        return _eventCosInfo;
    }
}
