/*
 * Turns raw change-of-state (CoS) packets from a controller into EventCosInfo records. It reads
 * device, area, user and reader numbers from fixed byte offsets, resolves them to names through
 * CachedManager, and swaps names matching a three-or-more-part dotted number pattern for generic
 * labels. Each concrete handler first calls ParseCosInfo, DoCosInfo or its own builder to create
 * _eventCosInfo, then calls Add* helpers that fill EventInfoData. The helpers assume _eventCosInfo
 * already exists, so that order is required. Handlers keep per-call results in instance fields
 * (_eventCode, _deviceType, _eventCosInfo, plus subclass fields), and each parse overwrites them.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents;

#region BaseCosEvent

/// <summary>
/// Shared base for CoS handlers: subclasses set _eventCode and _deviceType, and the protected
/// helpers build and enrich _eventCosInfo from one packet.
/// </summary>
abstract class BaseCosEvent
{
    /// <summary>
    /// Field offsets into the CoS packet. Several of them share a position with a ByteNOffset below
    /// (DoorOffset and Byte1Offset are both 12, ReaderOffset and Byte7Offset are both 18), so
    /// handlers for different event types read the same byte under different meanings.
    /// </summary>
    protected const int DateTimeOffset = 7;
    protected const int DoorOffset = 12;
    protected const int AreaOffset = 14;
    protected const int UserOffset = 15;
    protected const int ReaderOffset = 18;

    /// <summary>
    /// Byte5Offset (16) is also used as a device number: a parent or DGP number equal to it is
    /// treated as the panel itself unless the cache types that DGP as Nac.
    /// </summary>
    protected const int Byte0Offset = 11;
    protected const int Byte1Offset = 12;
    protected const int Byte2Offset = 13;
    protected const int Byte3Offset = 14;
    protected const int Byte4Offset = 15;
    protected const int Byte5Offset = 16;
    protected const int Byte6Offset = 17;
    protected const int Byte7Offset = 18;

    /// <summary>
    /// Per-call state: _eventCosInfo is replaced by each ParseCosInfo/DoCosInfo call and then
    /// changed in place by the Add* helpers.
    /// </summary>
    protected EventCode _eventCode;
    protected DeviceType _deviceType;
    protected EventCosInfo _eventCosInfo;

    /// <summary>
    /// Builds the cache key from the current _deviceType. Subclasses can override this to send
    /// lookups to a different device, as ControllerSpecialCos does.
    /// </summary>
    protected virtual string GetDeviceUid(int controllerId, int deviceNo) =>
        UidHelper.BuildDeviceUid(_deviceType, controllerId, deviceNo);

    protected virtual string GetDeviceUid(int controllerId, int parentNumber, int deviceNo) =>
        UidHelper.BuildDeviceUid(_deviceType, controllerId, parentNumber, deviceNo);

    /// <summary>
    /// Creates a fresh _eventCosInfo for a device addressed by controller and device number only.
    /// DeviceName gets the label from GetDeviceLabelForCos, and RegionId falls back to the panel's
    /// region when the device has none.
    /// </summary>
    protected virtual void ParseCosInfo(int controllerId, int deviceNo, byte[] cosPacket)
    {
        var uid = GetDeviceUid(controllerId, deviceNo);
        // deviceInfo is used without a null check, so the cache must hold an entry for uid.
        var deviceInfo = CachedManager.Instance.GetDeviceInfo(uid);

        var label = GetDeviceLabelForCos(controllerId, deviceInfo.Name, _deviceType, deviceNo);
        var regex = new Regex(@"\d+\.\d+\.\d+(\.\d+)*");
        if (!string.IsNullOrEmpty(deviceInfo.Name) && regex.IsMatch(deviceInfo.Name))
        {
            deviceInfo.Name = label;
        }
        _eventCosInfo = new EventCosInfo
        {
            DeviceUid = uid,
            ControllerId = controllerId,
            RegionId = GetRegionId(deviceInfo, controllerId),
            EventCode = _eventCode,
            OccurredTime = GalbevexProtocol.ExtractCosDateTime(cosPacket, DateTimeOffset),

            EventInfoData = new(),
            DeviceAddress = deviceNo,
            DeviceName = label
        };
    }

    /// <summary>
    /// Same result as ParseCosInfo, but for a device under a parent. A parent number of 16
    /// addresses a panel-level device through the two-part uid, except for SubRas devices, which
    /// always take the three-part uid.
    /// </summary>
    protected virtual void DoCosInfo(int controllerId, int parentNo, int deviceNo, byte[] cosPacket)
    {
        // panel event
        if (parentNo == Byte5Offset && _deviceType != DeviceType.SubRas)
        {
            ParseCosInfo(controllerId, deviceNo, cosPacket);
        }
        else
        {
            // Three-part uid: the device is keyed under its parent number (e.g. DGP 3, device 2).
            var uid = GetDeviceUid(controllerId, parentNo, deviceNo);
            var deviceInfo = CachedManager.Instance.GetDeviceInfo(uid);
            var label = GetDeviceLabelForCos(controllerId, deviceInfo.Name, _deviceType, deviceNo);
            var regex = new Regex(@"\d+\.\d+\.\d+(\.\d+)*");
            if (!string.IsNullOrEmpty(deviceInfo.Name) && regex.IsMatch(deviceInfo.Name))
            {
                deviceInfo.Name = label;
            }
            _eventCosInfo = new EventCosInfo
            {
                DeviceUid = uid,
                ControllerId = controllerId,
                RegionId = GetRegionId(deviceInfo, controllerId),
                EventCode = _eventCode,
                OccurredTime = GalbevexProtocol.ExtractCosDateTime(cosPacket, DateTimeOffset),

                EventInfoData = new(),
                DeviceAddress = deviceNo,
                DeviceName = label
            };
        }
    }

    /// <summary>
    /// Requires _eventCosInfo to exist. Area 0 adds nothing. For area 5 with no cache entry the
    /// text is "Area 5", and a dotted-number name also becomes "Area 5".
    /// </summary>
    protected void AddAreaInfo(int controllerId, byte[] cosPacket)
    {
        // area event
        byte areaNumber = cosPacket[AreaOffset];
        if (areaNumber > 0)
        {
            var areaUid = UidHelper.BuildDeviceUid(DeviceType.Area, controllerId, areaNumber);
            var deviceInfo = CachedManager.Instance.GetDeviceInfo(areaUid);
            _eventCosInfo.EventInfoData.AreaInfo = GetDeviceLabelForCos(controllerId, deviceInfo != null ? deviceInfo.Name : $"{DeviceType.Area} {areaNumber}", DeviceType.Area, areaNumber);
        }
    }

    /// <summary>
    /// Writes the DGP label to OtherInfo, but only for DGPs other than 16. An empty name falls back
    /// to "DGP n".
    /// </summary>
    protected void AddDgpInfo(int controllerId, int dgpNumber)
    {
        if (dgpNumber != Byte5Offset)
        {
            var dgpName = GetDgpName(controllerId, dgpNumber);
            if (string.IsNullOrEmpty(dgpName))
            {
                dgpName = $"DGP {dgpNumber}";
            }

            _eventCosInfo.EventInfoData.OtherInfo = GetDeviceLabelForCos(controllerId, dgpName, DeviceType.SubDgp, dgpNumber);
        }
    }

    /// <summary>
    /// Writes "&lt;DGP label&gt; &lt;sub RAS label&gt;" to OtherInfo. For DGP 16 the sub RAS number
    /// is looked up as a top-level RAS. Otherwise it is looked up as a SubRas under that DGP.
    /// </summary>
    protected void AddDgpSubRasInfo(int controllerId, int dgpNumber, int subRasNumber)
    {
        var dgpName = GetDgpName(controllerId, dgpNumber);
        dgpName = GetDeviceLabelForCos(controllerId, dgpName, DeviceType.SubDgp, dgpNumber);
        var subRasName = "";

        // sub RAS
        if (subRasNumber != 0)
        {
            // Example: DGP 3 named North, sub RAS 2 not cached gives "Sub RAS 2", then "North Sub
            // RAS 2" below.
            if (dgpNumber == Byte5Offset)
            {
                var ras = UidHelper.BuildDeviceUid(DeviceType.Ras, controllerId, subRasNumber);
                var rasInfo = CachedManager.Instance.GetDeviceInfo(ras);
                subRasName = rasInfo?.Name ?? $"RAS {subRasNumber}";
            }
            else
            {
                var subRas = UidHelper.BuildDeviceUid(DeviceType.SubRas, controllerId, dgpNumber, subRasNumber);
                var subRasInfo = CachedManager.Instance.GetDeviceInfo(subRas);
                subRasName = subRasInfo?.Name ?? $"Sub RAS {subRasNumber}";
            }
        }

        // With subRasNumber 0, subRasName stays empty, and the result is the DGP label followed by
        // a space.
        subRasName = GetDeviceLabelForCos(controllerId, subRasName, DeviceType.SubRas, subRasNumber);
        // The prefix is skipped when the name already contains the DGP label. It is also skipped
        // when dgpName is empty, because every string contains "".
        if (!subRasName.Contains(dgpName))
        {
            subRasName = dgpName + " " + subRasName;
        }
        _eventCosInfo.EventInfoData.OtherInfo = subRasName;
    }

    protected void AddDgpSubDgpInfo(int controllerId, int dgpNumber, int subDgpNumber)
    {
        _eventCosInfo.EventInfoData.OtherInfo = GetDgpSubDgpLabel(controllerId, dgpNumber, subDgpNumber);
    }

    /// <summary>
    /// Traced results for DGP "North", sub 2: a sub name of "East" gives "North East", "North"
    /// gives "North sub DGP 2", and "North Lobby" gives "North Lobby". With subDgpNumber 0 the
    /// result is the DGP name alone.
    /// </summary>
    protected string GetDgpSubDgpLabel(int controllerId, int dgpNumber, int subDgpNumber)
    {
        var dgpName = GetDgpName(controllerId, dgpNumber);

        // sub DGP
        if (subDgpNumber > 0)
        {
            var subDgpName = GetSubDgpLabel(controllerId, dgpNumber, subDgpNumber);
            subDgpName = GetDeviceLabelForCos(controllerId, subDgpName, DeviceType.SubDgp, subDgpNumber);
            // The second Contains test below compares against the updated dgpName. It only takes
            // the sub name when that name contained the DGP name but did not equal it.
            if (!subDgpName.Contains(dgpName))
            {
                dgpName = dgpName + " " + subDgpName;
            }
            else if (subDgpName == dgpName)
            {
                dgpName = $"{dgpName} sub DGP {subDgpNumber}";
            }
            // When dgpName is empty (DGP 16 on a non-NAC panel), this always takes the sub DGP
            // name alone.
            if (subDgpName.Contains(dgpName))
            {
                dgpName = subDgpName;
            }
        }

        return dgpName;
    }

    /// <summary>
    /// Returns "" for DGP numbers 0 or below, and for 16 unless the cache types it as Nac. Unknown
    /// types or cache misses give "DGP n " with a trailing space. Otherwise it gives the labelled
    /// cached name.
    /// </summary>
    protected string GetDgpName(int controllerId, int dgpNumber)
    {
        var deviceType = CachedManager.Instance.GetDgpType(controllerId, dgpNumber);
        var dgpName = "";
        if ((dgpNumber != Byte5Offset || deviceType == DeviceType.Nac) && dgpNumber > 0)
        {
            if (deviceType != DeviceType.Unknown)
            {
                var dgpUid = UidHelper.BuildDeviceUid(deviceType, controllerId, dgpNumber);
                var dgpInfo = CachedManager.Instance.GetDeviceInfo(dgpUid);
                if (dgpInfo is null)
                {
                    return $"DGP {dgpNumber} ";
                }
                else
                {
                    return GetDeviceLabelForCos(controllerId, dgpInfo.Name, deviceType, dgpNumber);
                }
            }
            else
            {
                return $"DGP {dgpNumber} ";
            }
        }
        return dgpName;
    }

    /// <summary>
    /// Looks up a sub DGP under its parent DGP. A miss gives "sub DGP n " with a trailing space,
    /// otherwise the labelled cached name.
    /// </summary>
    protected string GetSubDgpName(int controllerId, int dgpNumber, int subDgp)
    {
        var subDgpUid = UidHelper.BuildDeviceUid(DeviceType.SubDgp, controllerId, dgpNumber, subDgp);
        var subDgpInfo = CachedManager.Instance.GetDeviceInfo(subDgpUid);
        if (subDgpInfo is null)
        {
            return $"sub DGP {subDgp} ";
        }
        else
        {
            return GetDeviceLabelForCos(controllerId, subDgpInfo.Name, DeviceType.SubDgp, subDgp);
        }
    }

    /// <summary>
    /// Returns the raw, unlabelled sub DGP name, or "" when subDgpNumber is 0.
    /// </summary>
    protected string GetSubDgpLabel(int controllerId, int dgpNumber, int subDgpNumber)
    {
        var subDgp = "";
        if (subDgpNumber != 0)
        {
            var deviceType = CachedManager.Instance.GetDgpType(controllerId, dgpNumber);
            // Under the panel (DGP 16, not NAC), the sub number is resolved as a top-level DGP by
            // its own cached type and two-part uid.
            if (dgpNumber == Byte5Offset && deviceType != DeviceType.Nac)
            {
                var actualDeviceType = CachedManager.Instance.GetDgpType(controllerId, subDgpNumber);
                if (actualDeviceType != DeviceType.Unknown)
                {
                    var uid = UidHelper.BuildDeviceUid(actualDeviceType, controllerId, subDgpNumber);
                    var info = CachedManager.Instance.GetDeviceInfo(uid);
                    subDgp = info?.Name ?? $"DGP {subDgpNumber}";
                }
                else
                {
                    subDgp = $"DGP {subDgpNumber}";
                }
            }
            else
            {
                // Otherwise the sub number is keyed as a SubDgp beneath dgpNumber, falling back to
                // "sub DGP n".
                var subDgpUid = UidHelper.BuildDeviceUid(DeviceType.SubDgp, controllerId, dgpNumber, subDgpNumber);
                var subDgpInfo = CachedManager.Instance.GetDeviceInfo(subDgpUid);
                subDgp = subDgpInfo?.Name ?? $"sub DGP {subDgpNumber}";
            }
        }

        return subDgp;
    }

    /// <summary>
    /// Needs at least four bytes from UserOffset (indexes 15 to 18), or BitConverter throws. A
    /// found user must have a cache entry, since user is dereferenced.
    /// </summary>
    protected virtual void AddUserInfo(int controllerId, byte[] cosPacket)
    {
        // BitConverter uses machine byte order, and the mask keeps the low 24 bits. On
        // little-endian hardware, bytes 05 01 00 03 give 0x03000105, masked to 0x000105 = 261.
        var userNumber = BitConverter.ToInt32(cosPacket, UserOffset) & 0x00FFFFFF;
        if (userNumber > 0)
        {
            var user = CachedManager.Instance.GetUserInfo(controllerId, userNumber);
            var label = user.Name;

            var regex = new Regex(@"\d+\.\d+\.\d+(\.\d+)*");
            // A dotted-number user name is shown as "User 261" rather than the raw name.
            if (!string.IsNullOrEmpty(label) && regex.IsMatch(label))
            {
                label = $"User {userNumber}";
            }

            _eventCosInfo.EventInfoData.UserInfo = label;
            _eventCosInfo.CardHolderId = user.RecordId;
            _eventCosInfo.UserNumber = userNumber;
        }
        else
        {
            // User number 0 sets neither CardHolderId nor UserNumber.
            _eventCosInfo.EventInfoData.UserInfo = "system user";
        }
    }

    /// <summary>
    /// Reads the byte at DoorOffset as a floor number. Zero gives an empty FloorInfo rather than
    /// "Floor 0".
    /// </summary>
    protected void AddFloorInfo(byte[] cosPacket)
    {
        var floorNumber = TcUtility.GetByte(cosPacket, DoorOffset, 0);
        _eventCosInfo.EventInfoData.FloorInfo = floorNumber > 0 ? $"Floor {floorNumber}" : "";
    }

    /// <summary>
    /// The low nibble of the reader byte is the reader number (1 to 15; 0 adds nothing). For doors
    /// and floors bit 0x80 picks the direction. Example: 0x82 is reader 2, " IN".
    /// </summary>
    protected virtual void AddReaderInfo(int controllerId, int parentNumber, byte[] cosPacket)
    {
        // reader event
        var b = TcUtility.GetByte(cosPacket, ReaderOffset, 0);
        var readerNumber = b & 0x0F;
        if (readerNumber > 0)
        {
            string readerInfo;
            if (_deviceType == DeviceType.Door || _deviceType == DeviceType.Floor)
            {
                var readerUid = UidHelper.BuildDeviceUid(DeviceType.Reader, controllerId, parentNumber, readerNumber);
                var deviceInfo = CachedManager.Instance.GetDeviceInfo(readerUid);
                readerInfo = GetDeviceLabelForCos(controllerId, deviceInfo != null ? deviceInfo.Name : $"Reader {readerNumber}", DeviceType.Reader, readerNumber);
                // The direction suffix is added after labelling, so a dotted-number name becomes
                // e.g. "Reader 2 OUT".
                readerInfo += (0x80 & b) == 0 ? " OUT" : " IN";
                _eventCosInfo.EventInfoData.OtherInfo = $"{_deviceType} {parentNumber}";
            }
            else
            {
                // For Filter devices, reader 2 turns RexDeny/AccessDenied into their AcsReader
                // variants. Only _eventCosInfo.EventCode changes; _eventCode stays as configured.
                if (_deviceType == DeviceType.Filter && readerNumber == 2)
                {
                    if (_eventCode == EventCode.RexDeny || _eventCode == EventCode.AccessDenied)
                    {
                        _eventCosInfo.EventCode = _eventCode == EventCode.RexDeny ? EventCode.RexDenyAcsReader : EventCode.AccessDeniedAcsReader;
                    }
                }
                readerInfo = $"Reader {readerNumber}";
            }
            _eventCosInfo.EventInfoData.ReaderInfo = readerInfo;
        }
    }

    /// <summary>
    /// Writes "Region n" into EventInfoData.RegionInfo.
    /// </summary>
    protected void AddRegionInfo(int t, int regionNo)
    {
        _eventCosInfo.EventInfoData.RegionInfo = $"Region {regionNo}";
    }

    protected string GetDeviceLabelForCos(int controllerId, string deviceName, DeviceType deviceType, int deviceNo)
    {
        var regex = new Regex(@"\d+\.\d+\.\d+[\.\d]*");
        string label = deviceName;
        if (!string.IsNullOrEmpty(label) && regex.IsMatch(label) && deviceNo > 0)
        {
            if (deviceType == DeviceType.Panel)
            {
                // A panel label is "Panel" only for device 16 whose DGP type is not Nac. Every
                // other panel number gives "NAC".
                label = deviceNo == Byte5Offset && CachedManager.Instance.GetDgpType(controllerId, deviceNo) != DeviceType.Nac ? "Panel" : "NAC";
            }
            else if (deviceType == DeviceType.SubDgp)
            {
                label = $"sub DGP {deviceNo}";
            }
            else if (deviceType == DeviceType.SubRas)
            {
                label = $"sub RAS {deviceNo}";
            }
            else
            {
                label = $"{deviceType} {deviceNo}";
            }
        }
        return label;
    }

    /// <summary>
    /// Uses the device's own region, or the controller's panel region if it has none. Both
    /// deviceInfo and, in the fallback, the panel cache entry must be non-null.
    /// </summary>
    protected int? GetRegionId(CachedInfo deviceInfo, int controllerId)
    {
        int? regionId;
        if (!deviceInfo.RegionId.HasValue)
        {
            // Panel entries are keyed with the default parent number and the controller id as
            // device number.
            var panelUid = UidHelper.BuildDeviceUid(DeviceType.Panel, default, controllerId);
            var regionInfo = CachedManager.Instance.GetDeviceInfo(panelUid);
            regionId = regionInfo.RegionId;
        }
        else
        {
            regionId = deviceInfo.RegionId;
        }
        return regionId;
    }

    /// <summary>
    /// Null-tolerant variant: null deviceInfo gives null. It gets the controller from the uid and
    /// uses the panel's region when that id is positive.
    /// </summary>
    protected int? GetRegionId(CachedInfo deviceInfo)
    {
        int? regionId;
        if (deviceInfo is not null && deviceInfo.RegionId == null)
        {
            var uid = deviceInfo.Uid;
            if (UidHelper.GetControllerId(uid) > 0)
            {
                var panelUid = UidHelper.BuildDeviceUid(DeviceType.Panel, default, UidHelper.GetControllerId(uid));
                var regionInfo = CachedManager.Instance.GetDeviceInfo(panelUid);
                regionId = regionInfo.RegionId;
            }
            else
            {
                // With no positive controller id, the same uid is looked up again and its RegionId
                // is used.
                var regionInfo = CachedManager.Instance.GetDeviceInfo(uid);
                regionId = regionInfo.RegionId;
            }
        }
        else
        {
            regionId = deviceInfo?.RegionId;
        }
        return regionId;
    }
}
#endregion

#region melretra events

/// <summary>
/// Comms hardware events. Byte 12 selects the parent DGP and byte 15 the location (0 for onboard,
/// otherwise an expander number). The device is keyed at location + 1, so Onboard maps to device 1.
/// </summary>
[EventAttribute(CosType.CommsHardwareDgpBattery, EventCode.CommsHardwareDgpBattery)]
[EventAttribute(CosType.CommsHardwareDgpAC, EventCode.CommsHardwareDgpAC)]
[EventAttribute(CosType.CommsHardwareDgpStatus, EventCode.CommsHardwareDgpStatus)]
[EventAttribute(CosType.CommsHardwareDgpComms, EventCode.CommsHardwareDgpComms)]
class CommsHardwareCos : DgpCos
{
    /// <summary>
    /// Set by ParseLocation on each parse, and read when labelling and building the event.
    /// </summary>
    int _locationNo;
    string _location;

    public CommsHardwareCos(EventCode eventCode) : base(eventCode)
    {
        _parentDgp = 16;
        _deviceType = DeviceType.CommsHardware;
    }

    /// <summary>
    /// Completes synchronously. Area info is added after either branch because both replace
    /// _eventCosInfo.
    /// </summary>
    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        // parse DGP info
        _parentDgp = TcUtility.GetByte(cosPacket, Byte1Offset, 0);

        // get location
        ParseLocation(cosPacket);

        // Parent 16 takes the comms hardware path. Any other DGP is resolved as a DGP/NAC device
        // first.
        if (_parentDgp == 16)
        {
            DoCosInfo(controllerId, cosPacket, _parentDgp);
        }
        else
        {
            // dgp/NAC event
            ProcessDgpCosInfo(controllerId, cosPacket);
        }

        AddAreaInfo(controllerId, cosPacket);
        return Task.FromResult(_eventCosInfo);
    }

    /// <summary>
    /// Example: byte 0 gives "Onboard", byte 3 gives "Expander 3".
    /// </summary>
    void ParseLocation(byte[] cosPacket)
    {
        // get location
        _locationNo = TcUtility.GetByte(cosPacket, Byte4Offset, 0);
        _location = _locationNo == 0 ? "Onboard" : $"Expander {_locationNo}";
    }

    /// <summary>
    /// This overload has a different signature from the base DoCosInfo, so it does not override it.
    /// With the default subDgpNo it adds only the DGP 16 label on NAC controllers.
    /// </summary>
    protected virtual void DoCosInfo(int controllerId, byte[] cosPacket,
            int parentDgpNo, int subDgpNo = 0)
    {
        // Resets the type, because ProcessDgpCosInfo may have changed _deviceType in an earlier
        // parse on this instance.
        _deviceType = DeviceType.CommsHardware;

        // get location
        ParseLocation(cosPacket);
        ProcessCommsHardwareCosInfo(controllerId, cosPacket, subDgpNo);
    }

    /// <summary>
    /// Builds the event for the DGP itself, with the location text as OtherInfo. An uncached DGP
    /// type is treated as Nac.
    /// </summary>
    void ProcessDgpCosInfo(int controllerId, byte[] cosPacket)
    {
        var dgp = _parentDgp;

        // get and set DGP device type
        _deviceType = CachedManager.Instance.GetDgpType(controllerId, dgp);
        if (_deviceType == DeviceType.Unknown)
        {
            _deviceType = DeviceType.Nac;
        }

        // get DGP info
        ParseCosInfo(controllerId, dgp, cosPacket);

        // some comms hardware (panel) belongs to Panel controllers
        // which could belongs to NAC controllers
        var panelUid = UidHelper.BuildDeviceUid(_deviceType, controllerId, _locationNo + 1);
        // Renaming here changes only the CachedInfo object, because DeviceName in the event was
        // already set by ParseCosInfo.
        var panelInfo = CachedManager.Instance.GetDeviceInfo(panelUid);
        if (panelInfo is not null)
        {
            HandleCommsHardwareDeviceName(controllerId, panelInfo);
        }
        _eventCosInfo.EventInfoData.OtherInfo = _location;
    }

    void ProcessCommsHardwareCosInfo(int controllerId, byte[] cosPacket, int subDgpNo = 0)
    {
        // Keyed by _deviceType at location + 1, while DeviceAddress below keeps the raw location
        // number.
        string uid = UidHelper.BuildDeviceUid(_deviceType, controllerId, _locationNo + 1);
        var deviceInfo = CachedManager.Instance.GetDeviceInfo(uid);
        
        // some comms hardware (panel) belongs to Panel controllers
        // which could belongs to NAC controllers
        if (deviceInfo is not null)
        {
            HandleCommsHardwareDeviceName(controllerId, deviceInfo);
        }

        // The rename above runs first, so DeviceName already holds the replacement label. A cache
        // miss uses the location text and the panel's region, null-checked here.
        _eventCosInfo = new EventCosInfo
        {
            DeviceUid = uid,
            ControllerId = controllerId,
            RegionId = deviceInfo is not null
                ? GetRegionId(deviceInfo, controllerId)
                : CachedManager.Instance.GetDeviceInfo(UidHelper.BuildDeviceUid(DeviceType.Panel, default, controllerId))?.RegionId,
            EventCode = _eventCode,
            OccurredTime = GalbevexProtocol.ExtractCosDateTime(cosPacket, DateTimeOffset),

            EventInfoData = new EventInfoData(),
            DeviceAddress = _locationNo,
            DeviceName = deviceInfo?.Name ?? _location
        };

        // some comms hardware belongs to NAC panel
        // show sub DGP
        if (IsNacController(controllerId))
        {
            // Within this class subDgpNo is always 0, so OtherInfo becomes the DGP 16 name from
            // GetDgpName.
            AddDgpSubDgpInfo(controllerId, _parentDgp, subDgpNo);
        }
    }

    /// <summary>
    /// A dotted-number name is replaced by the location text. The onboard panel case gives
    /// "Onboard".
    /// </summary>
    void HandleCommsHardwareDeviceName(int controllerId, CachedInfo deviceInfo)
    {
        bool isPanel = _parentDgp == 16 &&
                CachedManager.Instance.GetDgpType(controllerId, _parentDgp) != DeviceType.Nac;

        var regex = new Regex(@"\d+\.\d+\.\d+(\.\d+)*");
        var name = deviceInfo.Name;
        if (!string.IsNullOrEmpty(name) && regex.IsMatch(name))
        {
            if (isPanel && _locationNo == 0)
            {
                deviceInfo.Name = "Onboard";
            }
            else
            {
                deviceInfo.Name = _location;
            }
        }
    }
}

/// <summary>
/// Communication path events for an UltraSync device. Byte 16 is the device number, byte 12 the
/// parent DGP and byte 13 the sub DGP.
/// </summary>
[EventAttribute(CosType.CommsLocalPathWithDgp, EventCode.CommsLocalPathWithDgp)]
[EventAttribute(CosType.CommsLocalPath, EventCode.CommsLocalPath)]
class CommsPathCos : DgpCos
{
    public CommsPathCos(EventCode eventCode) : base(eventCode)
    {
        _parentDgp = 16;
        _deviceType = DeviceType.UltraSync;
    }

    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        // parse Ultrasync device info
        var deviceNo = TcUtility.GetByte(cosPacket, Byte5Offset, 0);

        // get DGP info
        _parentDgp = TcUtility.GetByte(cosPacket, Byte1Offset, 0);

        // get sub DGP info
        var subDgpNo = TcUtility.GetByte(cosPacket, Byte2Offset, 0);

        // Must run before the edits below, because it creates _eventCosInfo.
        ParseCosInfo(controllerId, deviceNo, cosPacket);

        // update device name as backup of the data is not available
        if (deviceNo == DgpCos.DiscoveryUltraSyncPreferedPath || deviceNo == DgpCos.DiscoveryUltraSyncAlternatePath)
        {
            // These two device numbers get fixed names, replacing whatever ParseCosInfo derived.
            var deviceName = deviceNo == DgpCos.DiscoveryUltraSyncPreferedPath ? "UltraSync preferred path" : "UltraSync alternate path";
            _eventCosInfo.DeviceName = deviceName;
        }


        AddAreaInfo(controllerId, cosPacket);

        // add DG for non-NAC
        if (_parentDgp != 16)
        {
            // For DGPs other than 16, OtherInfo holds the DGP label. For 16, OtherInfo is set only
            // when a sub DGP is given on a NAC controller.
            AddDgpInfo(controllerId, _parentDgp);
        }
        else
        {
            // add sub DG for NAC
            if (subDgpNo > 0 && IsNacController(controllerId))
            {
                AddDgpSubDgpInfo(controllerId, _parentDgp, subDgpNo);
            }
        }

        return Task.FromResult(_eventCosInfo);
    }
}

/// <summary>
/// the below events are filed under controller
/// whose device number are controller numbers but they don't have door/floor/dgp/area
/// they are special CoS
/// </summary>
[EventAttribute((CosType)65286, EventCode.DualAuthenticationOperatorLoggedOn)]
[EventAttribute((CosType)65287, EventCode.UserAssaultDuresssAlarm)]
[EventAttribute((CosType)65288, EventCode.UserAssaultDuressAlarmAcknowledged)]
[EventAttribute((CosType)65289, EventCode.ExecutionError)]
[EventAttribute((CosType)65290, EventCode.UserAssaultDuressAlarmRestored)]
[EventAttribute((CosType)65291, EventCode.UserPanicAlarmTriggered)]
[EventAttribute((CosType)65292, EventCode.UserPanicAlarmAcknowledged)]
[EventAttribute((CosType)65293, EventCode.UserPanicAlarmRestored)]
[EventAttribute((CosType)65294, EventCode.UserCracked)]
[EventAttribute((CosType)65295, EventCode.SkimmerSuspectPackage)]
[EventAttribute((CosType)65296, EventCode.SkimmerConfirmed)]
[EventAttribute((CosType)65304, EventCode.VidProReauthorisationRequired)]
class ControllerSpecialCos : BaseCosEvent, IEventCosHandler
{
    /// <summary>
    /// Events reported against the controller as a whole. The overridden GetDeviceUid sends every
    /// lookup to the controller's panel entry.
    /// </summary>
    public ControllerSpecialCos(EventCode eventCode)
    {
        _eventCode = eventCode;
        _deviceType = DeviceType.Panel;
    }

    public virtual Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        // 16 is passed as device number, so a dotted-number panel name becomes "Panel" or "NAC"
        // depending on the DGP 16 type.
        ParseCosInfo(controllerId, 16, cosPacket);
        AddAreaInfo(controllerId, cosPacket);
        return Task.FromResult(_eventCosInfo);
    }

    /// <summary>
    /// Ignores deviceNo. Every uid built through ParseCosInfo is the panel of controllerId.
    /// </summary>
    protected override string GetDeviceUid(int controllerId, int deviceNo)
    {
        return UidHelper.BuildDeviceUid(DeviceType.Panel, default, controllerId);
    }
}

/// <summary>
/// Controller events that add a camera number from byte 13 to OtherInfo. A zero byte still gives
/// "Camera 0".
/// </summary>
[EventAttribute((CosType)65280, EventCode.UserAssaultDuressAlarm)]
[EventAttribute((CosType)65321, EventCode.IntruderDetected)]
[EventAttribute((CosType)65281, EventCode.IntruderDetectedFrontOfTheDoor)]
[EventAttribute((CosType)65283, EventCode.IntruderDetectedBehindTheDoor)]
class ControllerSpecialCameraCos : ControllerSpecialCos
{
    public ControllerSpecialCameraCos(EventCode eventCode) : base(eventCode) { }

        public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        ParseCosInfo(controllerId, 16, cosPacket);
        AddAreaInfo(controllerId, cosPacket);

        var cameraNumber = TcUtility.GetByte(cosPacket, Byte2Offset, 0);
        _eventCosInfo.EventInfoData.OtherInfo = $"Camera {cameraNumber}";
        return Task.FromResult(_eventCosInfo);
    }
}

/// <summary>
/// Controller events that also carry a user number at bytes 15 to 18.
/// </summary>
[EventAttribute((CosType)65308, EventCode.BadCardNumberLinkedUser)]
[EventAttribute((CosType)65309, EventCode.BadIssueNumber)]
[EventAttribute((CosType)65312, EventCode.CardholdersTimeZoneNoOperationReviewCardholder)]
class ControllerSpecialCosWithUser : ControllerSpecialCos
{
    public ControllerSpecialCosWithUser(EventCode eventCode) : base(eventCode) { }

    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        ParseCosInfo(controllerId, 16, cosPacket);
        AddAreaInfo(controllerId, cosPacket);
        AddUserInfo(controllerId, cosPacket);
        return Task.FromResult(_eventCosInfo);
    }
}

/// <summary>
/// DGP number from byte 17, sub DGP from byte 18. The uid is still the panel. The DGP number only
/// feeds the label and DeviceAddress.
/// </summary>
[EventAttribute((CosType)65313, EventCode.DoorReaderCommsFailure)]
[EventAttribute((CosType)65314, EventCode.MultipleCardsAtFilterSouth)]
class ControllerSpecialCosWithSubDgp : ControllerSpecialCos
{
    public ControllerSpecialCosWithSubDgp(EventCode eventCode) : base(eventCode) { }

    public override Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
    {
        var dgpNo = TcUtility.GetByte(cosPacket, 17, 0);
        ParseCosInfo(controllerId, dgpNo, cosPacket);
        AddAreaInfo(controllerId, cosPacket);
        // Example: DGP 3, sub 2 puts the GetDgpSubDgpLabel result, such as "North East", into
        // OtherInfo.
        var subDgp = TcUtility.GetByte(cosPacket, 18, 0);
        AddDgpSubDgpInfo(controllerId, dgpNo, subDgp);

        return Task.FromResult(_eventCosInfo);
    }
}
#endregion
