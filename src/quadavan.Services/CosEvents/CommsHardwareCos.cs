/*
 * Turns comms-hardware change-of-state packets into an EventCosInfo. ParseCosInfo reads the parent
 * DGP from byte 12, the sub-DGP from byte 13 and the location from byte 15. When the parent is the
 * controller, it builds the event itself through DoCosInfo and ProcessCommsHardwareCosInfo.
 * Otherwise it uses the base parse through ProcessDgpCosInfo and fills OtherInfo. The fields
 * _parentDgp, _locationNo and _location are set per packet and read by later helpers, so
 * ParseLocation has to run before any UID is built or any name is chosen.
 */
using System.Text.RegularExpressions;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

[Event(CosType.UltraSyncCommsStatusOk, EventCode.UltraSyncCommsStatusOk)]
[Event(CosType.UltraSyncCommsStatusFault, EventCode.UltraSyncCommsStatusFault)]
[Event(CosType.BluetoothCommsStatusOk, EventCode.BluetoothCommsStatusOk)]
[Event(CosType.BluetoothCommsStatusFault, EventCode.BluetoothCommsStatusFault)]
internal class CommsHardwareCos : DgpCos
{
    /// <summary>
    /// Defaults only; ParseCosInfo overwrites _parentDgp from the packet before anything reads it.
    /// </summary>
    public CommsHardwareCos(EventCode eventCode) : base(eventCode)
    {
        _parentDgp = (int)DeviceTypeInfo.Controller;
        _deviceType = DeviceType.CommsHardware;
    }

    public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
    {
        _parentDgp = cosPacket.GetByte(12);
        var subDgpNo = cosPacket.GetByte(13);
        ParseLocation(cosPacket);

        // The controller path builds its own EventCosInfo. The other path hands the number taken
        // from byte 12 to ProcessDgpCosInfo, which re-reads it there.
        if (_parentDgp == (int)DeviceTypeInfo.Controller)
        {
            DoCosInfo(controllerId, cosPacket, _parentDgp, subDgpNo);
        }
        else
        {
            ProcessDgpCosInfo(controllerId, cosPacket);
        }

        AddAreaInfo(controllerId, cosPacket);
        return _eventCosInfo;
    }

    /// <summary>
    /// Set by ParseLocation from byte 15. Zero means onboard; any other value is an expander
    /// number, for example 3 gives "Expander 3".
    /// </summary>
    int _locationNo;
    string _location;

    private void ParseLocation(byte[] cosPacket)
    {
        _locationNo = cosPacket.GetByte(15);
        _location = _locationNo == 0 ? "Onboard" : $"Expander {_locationNo}";
    }

    /// <summary>
    /// Virtual, so a subclass can replace how controller-parented packets are turned into events;
    /// it re-reads the location so an override starts from the same state.
    /// </summary>
    protected virtual void DoCosInfo(int controllerId, byte[] cosPacket, int parentDgpNo, int subDgpNo = 0)
    {
        _deviceType = DeviceType.CommsHardware;
        ParseLocation(cosPacket);

        ProcessCommsHardwareCosInfo(controllerId, cosPacket, subDgpNo);
    }

    private void ProcessDgpCosInfo(int controllerId, byte[] cosPacket)
    {
        _parentDgp = (int)DeviceTypeInfo.Controller;
        var subDgpNo = cosPacket.GetByte(12);
        // The number read from byte 12 is looked up as a DGP. A type the cache reports as NA falls
        // back to NacController.
        _deviceType = CachedManager.Instance.GetDgpType(controllerId, subDgpNo);
        if (_deviceType == DeviceType.NA)
        {
            _deviceType = DeviceType.NacController;
        }
        ParseCosInfo(controllerId, subDgpNo, cosPacket);

        // The location is shifted to one-based for the UID, so onboard (0) becomes device 1 and
        // expander 2 becomes device 3.
        var deviceUid = UidHelper.BuildDeviceUid(_deviceType, controllerId, _locationNo + 1);
        var deviceInfo = CachedManager.Instance.GetDeviceInfo(deviceUid);
        if (deviceInfo != null)
        {
            // The cached name may be rewritten first, so OtherInfo carries the adjusted name;
            // without a cache entry the location text is used.
            HandleCommsHardwareDeviceName(controllerId, deviceInfo);
            _eventCosInfo.EventInfoData.OtherInfo = deviceInfo.Name;
        }
        else
        {
            _eventCosInfo.EventInfoData.OtherInfo = _location;
        }
    }

    private void ProcessCommsHardwareCosInfo(int controllerId, byte[] cosPacket, int subDgpNo = 0)
    {
        // Same one-based numbering as in ProcessDgpCosInfo. When the cache does not hold this UID
        // the location text is used as the device name.
        var deviceUid = UidHelper.BuildDeviceUid(_deviceType, controllerId, _locationNo + 1);
        var deviceInfo = CachedManager.Instance.GetDeviceInfo(deviceUid);
        if (deviceInfo != null)
        {
            HandleCommsHardwareDeviceName(controllerId, deviceInfo);
        }

        // A new EventCosInfo replaces any earlier one. DeviceAddress keeps the raw zero-based
        // location, not the shifted UID number.
        _eventCosInfo = new EventCosInfo
        {
            DeviceUid = deviceUid,
            ControllerId = controllerId,
            RegionId = GetRegionId(deviceInfo, controllerId),
            EventCode = _eventCode,
            OccurredTime = cosPacket.ExtractCosDateTime(7),
            EventInfoData = new EventInfoData(),
            DeviceAddress = _locationNo,
            DeviceName = deviceInfo?.Name ?? _location,
        };

        // Sub-DGP details are only added for NAC controllers; subDgpNo is 0 unless the caller
        // passed byte 13 through DoCosInfo.
        if (IsNacController(controllerId))
        {
            AddDgpSubDgpInfo(controllerId, _parentDgp, subDgpNo);
        }
    }

    /// <summary>
    /// Renames the cached entry in place when its name contains a dotted number of three or more
    /// digit groups, such as "1.2.3". IsMatch searches anywhere in the name, so a name like
    /// "v1.2.3" also matches, while "1.2" does not.
    /// </summary>
    private void HandleCommsHardwareDeviceName(int controllerId, CachedInfo deviceInfo)
    {
        // Onboard means the parent is the controller and the cache does not type that DGP as a NAC
        // controller.
        var isOnboard = _parentDgp == (int)DeviceTypeInfo.Controller &&
                                             CachedManager.Instance.GetDgpType(controllerId, _parentDgp) != DeviceType.NacController;
        var pattern = new Regex(@"\d+\.\d+\.\d+(\.\d+)*");
        var name = deviceInfo.Name;
        if (!string.IsNullOrEmpty(name) && pattern.IsMatch(name))
        {
            if (isOnboard && _locationNo == 0)
            {
                deviceInfo.Name = "Panel Onboard";
            }
            else
            {
                deviceInfo.Name = _location;
            }
        }
    }
}
