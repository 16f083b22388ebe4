/*
 * Turns raw COS packets from a controller into EventCosInfo records for door inputs, lifts, comms
 * paths, RAS devices, relays and service-required events. Each handler carries Event attributes
 * that pair a CosType with an EventCode, and its constructor receives an EventCode. In
 * ParseCosInfo, a handler reads device, DGP and sub-DGP numbers from fixed byte offsets in the
 * packet. It then fills the protected _eventCosInfo, looking names and types up through
 * CachedManager.Instance, and runs steps such as AddAreaInfo, AddUserInfo and AddDgpInfo in a
 * fixed order; later steps in the same method read and rewrite fields that earlier ones set.
 * Several handlers also write readable labels onto cached device info and set a short OtherInfo
 * text.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    #region Door
        [Event(CosType.DoorInputSpecialOpen, EventCode.CardUnknown)]          // 65285
        [Event(CosType.DoorInputSpecialAndLocked, EventCode.DoorInputShunted)] // 65300
        internal class InputSpecialCos : BaseCosEvent, IEventCosHandler
        {
            /// <summary>
            /// Keeps the event code it is given and sets the device type to Input before any packet
            /// is parsed.
            /// </summary>
            public InputSpecialCos(EventCode eventCode)
            {
                _eventCode = eventCode;
                _deviceType = DeviceType.Input;
            }

            /// <summary>
            /// The input number is a 16-bit value at offset 15. The shared three-argument
            /// ParseCosInfo overload builds the base record for it, area details are added, and the
            /// _eventCosInfo field is returned.
            /// </summary>
            public EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                var deviceNo = TcUtility.GetUInt16(cosPacket, 15);

                ParseCosInfo(controllerId, deviceNo, cosPacket);

                AddAreaInfo(controllerId, cosPacket);

                return _eventCosInfo;
            }
        }

        /// <summary>
        /// Handles lift car events by replacing the parsing it inherits from DoorCos.
        /// </summary>
        [Event(CosType.LiftCarToFloor, EventCode.FloorGranted)]   // 173
        internal class LiftCos : DoorCos, IEventCosHandler
        {
            public LiftCos(EventCode eventCode) : base(eventCode)
            {
            }

            /// <summary>
            /// Unlike InputSpecialCos, the lift number here is a single byte at offset 13.
            /// SetLiftType chooses _deviceType before the shared overload builds the record. User,
            /// area and floor details are then added on top of that record, in that order.
            /// </summary>
            public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                var deviceNo = TcUtility.GetByte(cosPacket, 13);

                SetLiftType(controllerId, deviceNo);

                ParseCosInfo(controllerId, deviceNo, cosPacket);

                AddUserInfo(controllerId, cosPacket);

                AddAreaInfo(controllerId, cosPacket);

                AddFloorInfo(cosPacket);

                return _eventCosInfo;
            }

            /// <summary>
            /// Virtual so that a derived handler can choose the device type another way. Floor is
            /// the default. A lift type cached for this controller and device number replaces it
            /// unless the cache returns DeviceType.None, in which case Floor stays.
            /// </summary>
            protected virtual void SetLiftType(int controllerId, int deviceNo)
            {
                _deviceType = DeviceType.Floor; // for liftCos, floor devices are used and actually floors are configured as doors in CC
                var doorLiftType = CachedManager.Instance.GetDoorLiftType(controllerId, deviceNo);
                if (doorLiftType != DeviceType.None)
                {
                    _deviceType = doorLiftType;
                }
            }
        }
    #endregion

    #region DGP
        /// <summary>
        /// Handles comms path events; every one of the thirteen pairings listed here shares this
        /// parsing.
        /// </summary>
        [Event(CosType.AlarmsMonitored, EventCode.CardGranted)]         // 65316
        [Event(CosType.DgpInputMasked, EventCode.InputHealthy)]         // 65024
        [Event(CosType.DgpInputMaskEnded, EventCode.InputFault)]        // 65026
        [Event(CosType.DgpInputShunted, EventCode.InputActive)]         // 65027
        [Event(CosType.DgpInputShuntEnded, EventCode.InputNormal)]      // 65034
        [Event(CosType.AlarmsUnmonitored, EventCode.CardDenied)]        // 65306
        [Event(CosType.DgpCommsProblemOrIpb, EventCode.InputNotUsed)]    // 65348
        [Event(CosType.DgpCommsProblemEndedOrIpbEnded, EventCode.LinkStatusChanged)]      // 65353
        [Event(CosType.DgpSupervisionFault, EventCode.InputShuntsCoveredByExitRequest)]       // 65315
        [Event(CosType.DgpSupervisionRestored, EventCode.InputShuntsNotCoveredByExitRequest)]        // 65317
        [Event(CosType.DgpBoxTamper, EventCode.ActiveExitRequestSignalReceived)]         // 65318
        [Event(CosType.TimeRequest, EventCode.DgpSignalStable)]     // 65342
        [Event(CosType.TimeResponse, EventCode.DgpSignalUnstable)]  // 65343
        internal class PathSpecialCos : DgpCos
        {
            /// <summary>
            /// Starts _parentDgp at 16, the value that DoCosInfo treats as the panel itself.
            /// ParseCosInfo overwrites it with byte 17 of each packet, so the starting 16 only
            /// holds when DoCosInfo runs without ParseCosInfo.
            /// </summary>
            public PathSpecialCos(EventCode eventCode) : base(eventCode)
            {
                _parentDgp = 16; // for consistency for all dgp events, value is 16
                _deviceType = DeviceType.CommsPath;
            }

            /// <summary>
            /// Offsets 16, 17 and 18 hold the path number, parent DGP and sub-DGP as single bytes.
            /// The parent goes into the _parentDgp field before DoCosInfo is called, because
            /// DoCosInfo reads it from that field rather than from a parameter.
            /// </summary>
            public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                var deviceNo = TcUtility.GetByte(cosPacket, 16);
                _parentDgp = TcUtility.GetByte(cosPacket, 17);
                var subDgpNo = TcUtility.GetByte(cosPacket, 18);

                DoCosInfo(controllerId, deviceNo, subDgpNo, cosPacket);

                AddAreaInfo(controllerId, cosPacket);

                return _eventCosInfo;
            }


            /// <summary>
            /// Builds the record for one comms path and may rename the cached device. A parent of
            /// 16 means the panel's own modem, which is labelled "Panel"; any other parent gets its
            /// label from GetDgpSubDgpLabel.
            /// </summary>
            protected override void DoCosInfo(int controllerId, int deviceNo, int subDgpNo, byte[] cosPacket)
            {
                var deviceUid = GetDeviceUid(controllerId, deviceNo);
                var cachedDeviceInfo = CachedManager.Instance.GetDeviceInfo(deviceUid);

                var isModem = _parentDgp == 16;

                var modemLabel = isModem ? "Panel" : GetDgpSubDgpLabel(controllerId, _parentDgp, subDgpNo);

                // Names like "4.0.1.0" are useless and should be renamed to Panel Comms path 1
                var ipAddressRegexStr = @"\d+\.\d+\.\d+(\.\d+)*";
                var commPathName = cachedDeviceInfo.Name;

                var ipAddressRegex = new Regex(ipAddressRegexStr);
                // Paths 12 and 13 are always renamed, even on the panel modem and even when the
                // cached name is already readable. Path 12 gets the preferred label and 13 the
                // alternate one, each prefixed with the parent's label.
                if (deviceNo == 12 || deviceNo == 13)
                {
                    commPathName = deviceNo == 12
                        ? $"{modemLabel} UltraSync preferred path" : $"{modemLabel} UltraSync alternate path";
                    // The new label is written onto the object GetDeviceInfo returned, and the
                    // same text becomes DeviceName below.
                    cachedDeviceInfo.Name = commPathName;
                }
                else if (!isModem && !string.IsNullOrEmpty(commPathName) && ipAddressRegex.IsMatch(commPathName))
                {
                    // Reached only for paths other than 12 and 13, under a non-panel parent, whose
                    // cached name matches the pattern. For example, path 3 becomes "<label> Comm
                    // path 3". A panel path with such a name keeps that name.
                    commPathName = $"{modemLabel} Comm path {deviceNo}";
                    cachedDeviceInfo.Name = commPathName;
                }

                // The occurrence time is read from offset 7. DeviceAddress is the raw path number,
                // not the UID. EventInfoData starts empty, so the derived handlers can set
                // OtherInfo on it afterwards.
                _eventCosInfo = new EventCosInfo()
                {
                    DeviceUid = deviceUid,
                    ControllerId = controllerId,
                    RegionId = GetRegionId(cachedDeviceInfo, controllerId),
                    EventCode = _eventCode,
                    OccurredTime = GalbevexProtocol.ExtractCosDateTime(cosPacket, 7),
                    EventInfoData = new EventInfoData(),
                    DeviceAddress = deviceNo,
                    DeviceName = commPathName
                };

                // if sub dgp events for a panel, also add dgp info
                if (_parentDgp != 16)
                {
                    // Reached when the parent is a DGP rather than the panel, so that DGP's
                    // details are added to the record.
                    AddDgpInfo(controllerId, _parentDgp);
                }
                else if (subDgpNo > 0 && IsNacController(controllerId))
                {
                    // When the parent is 16, sub-DGP details are added only if a sub-DGP number is
                    // present and IsNacController holds for the controller. Otherwise nothing more
                    // is added.
                    AddDgpSubDgpInfo(controllerId, _parentDgp, subDgpNo);
                }
            }
        }
    #endregion

    #region CommsPath
    /// <summary>
    /// Reports a comms path status change along with a text for its status byte.
    /// </summary>
    [Event(CosType.CommsPathUltraSync, EventCode.CommsPathSelected)]       // 65035
    internal class CommsPathUltraSyncEvent : PathSpecialCos
    {
        public CommsPathUltraSyncEvent(EventCode eventCode) : base(eventCode)
        {
        }

        /// <summary>
        /// Reads the same three bytes as PathSpecialCos and calls DoCosInfo directly, so no
        /// AddAreaInfo step runs in this handler. The byte at offset 13 then chooses the OtherInfo
        /// text.
        /// </summary>
        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            var deviceNo = TcUtility.GetByte(cosPacket, 16);
            _parentDgp = TcUtility.GetByte(cosPacket, 17);
            var subDgpNo = TcUtility.GetByte(cosPacket, 18);
            DoCosInfo(controllerId, deviceNo, subDgpNo, cosPacket);

            var commType = TcUtility.GetByte(cosPacket, 13);
            var otherInfo = "Not defined";
            // Values 1 to 4 each have a text, while any other value, including 0, keeps "Not
            // defined". For example, a byte of 2 gives "- Registered".
            switch (commType)
            {
                case 1:
                    otherInfo = "Connected to UltraSync server";
                    break;
                case 2:
                    otherInfo = "Registered";
                    break;
                case 3: // Soft AP mode is session registration
                    otherInfo = "Connected to UltraSync server in non-provisioned mode";
                    break;
                case 4: // Soft AP session registration rejection.
                    otherInfo = "Connection attempt via radio in non-provisioned mode was rejected";
                    break;
            }
            // This assignment replaces any OtherInfo that DoCosInfo set, and the leading dash is
            // part of the displayed text.
            _eventCosInfo.EventInfoData.OtherInfo = $"- {otherInfo}";

            return _eventCosInfo;
        }
    }

    /// <summary>
    /// Reports a redial on a comms path, including the attempt number.
    /// </summary>
    [Event(CosType.DgpSignalUnstableAndStable, EventCode.RedialStartPostRedial)]     // 65025
    internal class CommsPathRedialEvent : PathSpecialCos
    {
        public CommsPathRedialEvent(EventCode eventCode) : base(eventCode)
        {
        }

        /// <summary>
        /// Runs the full PathSpecialCos parse, area info included, and then reads the attempt count
        /// from byte 15. For example, 3 yields "- redial # 3", which replaces any earlier
        /// OtherInfo.
        /// </summary>
        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            base.ParseCosInfo(controllerId, cosPacket);
                var redialAttemptNumber = TcUtility.GetByte(cosPacket, 15);
            _eventCosInfo.EventInfoData.OtherInfo = $"- redial # {redialAttemptNumber}";
            return _eventCosInfo;
        }
    }

    #endregion

    #region Ras
    // Default handler for RAS events. The derived handlers reuse its device-type choice and
    // parsing pipeline, and most of them change only the offsets or the OtherInfo text.
    [Event(CosType.RasCardholderAdded, EventCode.TimeZoneEntry)]                 // 8
        [Event(CosType.RasCardholderDeleted, EventCode.CardholderAdded)]             // 9
        [Event(CosType.RasCardholderUpdated, EventCode.CardholderDeleted)]             // 10
        [Event(CosType.RasModemAddedOrModified, EventCode.DefTimeZoneChange)]            // 13
        [Event(CosType.RasModemDeleted, EventCode.HolidayChange)]            // 14
        [Event(CosType.RasRemoteAuthenticationActivated, EventCode.TimeZoneChange)]      // 43
        [Event(CosType.RasRemoteAuthenticationDeactivated, EventCode.CardholderChange)]      // 44
        [Event(CosType.RasRemoteAuthenticationFailed, EventCode.PinChange)]      // 45
        [Event(CosType.RasRemoteGroupActivated, EventCode.AccessLevelChange)]        // 47
        [Event(CosType.RasRemoteGroupDeactivated, EventCode.TypeAChange)]        // 49
        [Event(CosType.RasRemoteManualControlEntered, EventCode.TypeBChange)]        // 51
        [Event(CosType.RasRemoteManualControlExited, EventCode.TypeCChange)]        // 53
        [Event(CosType.RasRemoteQuickMacroEntered, EventCode.TypeDChange)]        // 54
        [Event(CosType.RasRemoteQuickMacroExited, EventCode.TypeEChange)]        // 55
        [Event(CosType.RasTestAlarmAcknowledged, EventCode.TypeFChange)]        // 56
        [Event(CosType.RasTestAlarmCleared, EventCode.AreaSchedulerChange)]        // 231
        [Event(CosType.RasTestAlarmReset, EventCode.AreaHolidayChange)]        // 232
        [Event(CosType.RasTestAlarmSet, EventCode.AreaHolidayModeChange)]        // 233
        [Event(CosType.RasInstallEnded, EventCode.AreaFunctionChange)]        // 234
        [Event(CosType.RasInstallEntered, EventCode.AreaTimeZoneChange)]        // 235
        [Event(CosType.RasSoftwareReset, EventCode.DoorTimedRelockDelayChange)]        // 236
        [Event(CosType.RasFirmwareDownload, EventCode.NincomPointAdded)]        // 192
        [Event(CosType.RasFirmwareValidationSucceeded, EventCode.NincomPointDeleted)] // 193
        [Event(CosType.RasIpIpb3, EventCode.NincomPointModified)]        // 203
        [Event(CosType.RasIpIpb4, EventCode.CardFormatAdded)]        // 204
    internal class RasCos : BaseCosEvent, IEventCosHandler
        {
            // Label of the RAS device, computed near the end of each parse; the derived handlers
            // put it in front of their OtherInfo text.
            protected string _rasLabel;
            // Event codes that keep the generic Ras device type when the DGP is 16 and is not a
            // modem; GetDeviceType skips the per-device lookup for them.
            private readonly List<EventCode> _rasSpecificEvents;

            public RasCos(EventCode eventCode)
            {
                _eventCode = eventCode;
                _deviceType = DeviceType.Ras;
                // Built once per instance and only read afterwards, by GetDeviceType. The inline
                // notes name the CosType paired with each code.
                _rasSpecificEvents = new List<EventCode>()
                {
                    EventCode.DefTimeZoneChange, // "RasModemAddedOrModified",
                    EventCode.HolidayChange, // "RasModemDeleted",
                    EventCode.TimeZoneChange, // "RasRemoteAuthenticationActivated",
                    EventCode.CardholderChange, //"RasRemoteAuthenticationDeactivated",
                    EventCode.TypeEChange, // "RasRemoteQuickMacroExited",
                    EventCode.TypeFChange, // "RasTestAlarmAcknowledged",
                    EventCode.AccessLevelChange, // "RasRemoteGroupActivated",
                    EventCode.TypeAChange, // "RasRemoteGroupDeactivated",
                    EventCode.TypeBChange, // "RasRemoteManualControlEntered",
                    EventCode.TypeCChange, // "RasRemoteManualControlExited",
                    EventCode.TypeDChange, // "RasRemoteQuickMacroEntered",
                    EventCode.TimeZoneEntry, //"RasCardholderAdded",
                    EventCode.CardholderAdded, //"RasCardholderDeleted",
                    EventCode.CardholderDeleted, //"RasCardholderUpdated",
                    EventCode.PinChange, // "RasRemoteAuthenticationFailed",
                    EventCode.TestMaskGreaterThanRangePlusDelay, // "OutputRasV8StyleDgpAndDynDebugCosNo",
                    EventCode.RasTamper, // "RasTamperPlusV8",
                };
            }

            // Byte 13 holds the device number and byte 12 the DGP number. Both are single bytes,
            // so each lies in the range 0 to 255.
            public virtual EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                var deviceNo = cosPacket[13];
                var dgpNumber = cosPacket[12];

                return GetEventCosInfo(controllerId, dgpNumber, deviceNo, cosPacket);
            }

            // The shared pipeline for RasCos and RasSpecialCos. It sets the device type, builds
            // the base record, adds area, user and DGP details, merges names, and then builds the
            // label. The order matters because the merge reads the DeviceName and OtherInfo
            // produced by the earlier steps.
            protected EventCosInfo GetEventCosInfo(int controllerId, byte dgpNumber, int deviceNo, byte[] cosPacket)
            {
                GetDeviceType(controllerId, deviceNo, dgpNumber);

                DoCosInfo(controllerId, dgpNumber, deviceNo, cosPacket);

                AddAreaInfo(controllerId, cosPacket);

                AddUserInfo(controllerId, cosPacket);

                // add dgp info
                if (dgpNumber != 0)
                {
                    // DGP 0 gets no DGP details; every other number, 16 included, does.
                    AddDgpInfo(controllerId, dgpNumber);
                }

                // for Dgp, use dgp name as device name & other info (dgp device type name like "Input dgp") as 1st part
                if (dgpNumber != 16)
                {
                    // Runs for every DGP number except 16, so DGP 0 is merged too. With OtherInfo
                    // "Input dgp" and DeviceName "Lobby", the name becomes "Input dgp Lobby". The
                    // name is kept as it is when it is empty, when OtherInfo is empty, or when it
                    // already contains OtherInfo.
                    var deviceName = _eventCosInfo.DeviceName;
                    if (!string.IsNullOrEmpty(_eventCosInfo.DeviceName)
                        && !string.IsNullOrEmpty(_eventCosInfo.EventInfoData.OtherInfo)
                        && !_eventCosInfo.DeviceName.Contains(_eventCosInfo.EventInfoData.OtherInfo))
                    {
                        deviceName = $"{_eventCosInfo.EventInfoData.OtherInfo} {_eventCosInfo.DeviceName}";
                    }

                    var deviceUid = GetDeviceUid(controllerId, dgpNumber, deviceNo);
                    // The merged name is written onto the object returned for the three-part UID.
                    // OtherInfo is then cleared so that the prefix does not appear a second time.
                    CachedManager.Instance.GetDeviceInfo(deviceUid).Name = deviceName;

                    _eventCosInfo.DeviceName = deviceName;
                    _eventCosInfo.EventInfoData.OtherInfo = "";
                }

                // _rasLabel is built last, from the final device name. The "added" handlers build
                // their own from their device name.
                _rasLabel = GetDeviceLabelForCos(controllerId, _eventCosInfo.DeviceName, _deviceType, deviceNo);

                return _eventCosInfo;
            }

            // Chooses _deviceType in priority order. DGP 3 gives Dgp, and DGP 16 with a cached
            // Modem type also gives Dgp. DGP 16 with device 2 and an event code not in
            // _rasSpecificEvents takes its type from GetRasType. Any other case, such as device 0,
            // gives Ras.
            protected void GetDeviceType(int controllerId, int deviceNo, byte dgpNumber)
            {
                var dgpType = CachedManager.Instance.GetDgpType(controllerId, dgpNumber);

                if (dgpNumber != 16 || dgpType == DeviceType.Modem)
                {
                    _deviceType = DeviceType.Dgp;
                }
                else if (!_rasSpecificEvents.Contains(_eventCode) && deviceNo != 0)
                {
                    _deviceType = CachedManager.Instance.GetRasType(controllerId, deviceNo);
                }
                else
                {
                    _deviceType = DeviceType.Ras;
                }
            }

        }

        [Event(CosType.RasDoorGroupAdded, EventCode.AccessLevelAdded)]        // 205
        internal class RasCosDoorGroupAdded : RasCos
        {
            public RasCosDoorGroupAdded(EventCode eventCode) : base(eventCode)
            {
            }

            public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                var deviceNo = cosPacket[13];
                var dgp = cosPacket[12];

                // This path repeats the GetEventCosInfo steps without the name merge or user info,
                // and builds _rasLabel from the device name before the text below.
                GetDeviceType(controllerId, deviceNo, dgp);

                DoCosInfo(controllerId, dgp, deviceNo, cosPacket);

                AddAreaInfo(controllerId, cosPacket);

                // /For Other panel and unknown, don't display the PanelDgpLabel
                if (dgp != 0)
                {
                    AddDgpInfo(controllerId, dgp);
                }

                // The added door group number is a 16-bit value at offset 15. Its name is looked
                // up under a DoorGroup UID built from that number and the controller.
                var addedDoorGroup = TcUtility.GetUInt16(cosPacket, 15);
                var deviceUid = UidHelper.BuildDeviceUid(DeviceType.DoorGroup, controllerId, addedDoorGroup);
                var doorGroup = CachedManager.Instance.GetDeviceInfo(deviceUid);
                var doorGroupLabel = GetDeviceLabelForCos(controllerId, doorGroup.Name, DeviceType.DoorGroup, addedDoorGroup);

                _rasLabel = GetDeviceLabelForCos(controllerId, _eventCosInfo.DeviceName, _deviceType, deviceNo);
                // OtherInfo is replaced rather than appended to, giving for example "<RAS label>
                // <door group label> added".
                _eventCosInfo.EventInfoData.OtherInfo = $"{_rasLabel} {doorGroupLabel} added";

                return _eventCosInfo;
            }
        }

        [Event(CosType.RasFloorGroupAdded, EventCode.FloorGroupAdded)]       // 206
        internal class RasCosFloorGroupAdded : RasCos
        {
            public RasCosFloorGroupAdded(EventCode eventCode) : base(eventCode)
            {
            }

            /// <summary>
            /// Follows the same flow as the door group handler, with FloorGroup in place of
            /// DoorGroup. It has no user info and no name merge, and its OtherInfo is replaced with
            /// the "added" text.
            /// </summary>
            public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                var deviceNo = cosPacket[13];
                var dgp = cosPacket[12];

                GetDeviceType(controllerId, deviceNo, dgp);

                DoCosInfo(controllerId, dgp, deviceNo, cosPacket);

                AddAreaInfo(controllerId, cosPacket);

                if (dgp != 0)
                {
                    AddDgpInfo(controllerId, dgp);
                }

                // The floor group number is a 16-bit value at offset 15.
                var addedFloorGroup = TcUtility.GetUInt16(cosPacket, 15);
                var deviceUid = UidHelper.BuildDeviceUid(DeviceType.FloorGroup, controllerId, addedFloorGroup);
                var floorGroup = CachedManager.Instance.GetDeviceInfo(deviceUid);
                var floorGroupLabel = GetDeviceLabelForCos(controllerId, floorGroup.Name, DeviceType.FloorGroup, addedFloorGroup);
                _rasLabel = GetDeviceLabelForCos(controllerId, _eventCosInfo.DeviceName, _deviceType, deviceNo);
                _eventCosInfo.EventInfoData.OtherInfo = $"{_rasLabel} {floorGroupLabel} added";
                return _eventCosInfo;
            }
        }

        [Event(CosType.RasHolidayAdded, EventCode.HolidayAdded)]        // 207
        internal class RasCosHolidayAdded : RasCos
        {
            public RasCosHolidayAdded(EventCode eventCode) : base(eventCode)
            {
            }

            /// <summary>
            /// Runs the same sequence again for an added holiday, reading the holiday number as 16
            /// bits from offset 15.
            /// </summary>
            public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                var deviceNo = cosPacket[13];
                var dgp = cosPacket[12];

                GetDeviceType(controllerId, deviceNo, dgp);

                DoCosInfo(controllerId, dgp, deviceNo, cosPacket);

                AddAreaInfo(controllerId, cosPacket);

                if (dgp != 0)
                {
                    AddDgpInfo(controllerId, dgp);
                }

                var addedHoliday = TcUtility.GetUInt16(cosPacket, 15);
                var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Holiday, controllerId, addedHoliday);
                var holiday = CachedManager.Instance.GetDeviceInfo(deviceUid);
                var holidayLabel = GetDeviceLabelForCos(controllerId, holiday.Name, DeviceType.Holiday, addedHoliday);
                // _rasLabel is recomputed here from the unmerged device name, before the text is
                // built.
                _rasLabel = GetDeviceLabelForCos(controllerId, _eventCosInfo.DeviceName, _deviceType, deviceNo);
                _eventCosInfo.EventInfoData.OtherInfo = $"{_rasLabel} {holidayLabel} added";
                return _eventCosInfo;
            }
        }

        [Event(CosType.RasCosInstallMenuEntered, EventCode.InstallMenuEntered)]        // 208
        internal class RasCosInstallMenuEntered : RasCos
        {
            public RasCosInstallMenuEntered(EventCode eventCode) : base(eventCode)
            {
            }

            /// <summary>
            /// Also skips the name merge and user info, and reports the install menu position
            /// instead of an added item.
            /// </summary>
            public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                var deviceNo = cosPacket[13];
                var dgp = cosPacket[12];

                GetDeviceType(controllerId, deviceNo, dgp);

                DoCosInfo(controllerId, dgp, deviceNo, cosPacket);

                AddAreaInfo(controllerId, cosPacket);

                // for Other panel and unknown, don't display the PanelDgpLabel
                if (dgp != 0)
                {
                    AddDgpInfo(controllerId, dgp);
                }

                // The menu is one byte at offset 15 and the item is a 16-bit value starting at 16,
                // so the two do not overlap. Menu 4 and item 12 give "<label> Install menu 4 item
                // 12".
                var menu = TcUtility.GetByte(cosPacket, 15);
                var item = TcUtility.GetUInt16(cosPacket, 16);

                _rasLabel = GetDeviceLabelForCos(controllerId, _eventCosInfo.DeviceName, _deviceType, deviceNo);
                _eventCosInfo.EventInfoData.OtherInfo = $"{_rasLabel} Install menu {menu} item {item}";

                return _eventCosInfo;
            }
        }

        // the RasSpecial classes differs from Ras classes, that the device number is at 18, dgp number is at 17.
        [Event(CosType.FourDigitExpiryWarning, EventCode.DoorNotInstalledOrNoController)] // 65297
        [Event(CosType.RasV8StyleDgpAndDynDebugCosNo, EventCode.PlantValueNotTested)]                // 65319
        [Event(CosType.DgpV8StyleDgpAndDynDebugCosNo, EventCode.RangeIsTooLongOrNotMonitored)]               // 65320
        [Event(CosType.OutputRasV8StyleDgpAndDynDebugCosNo, EventCode.TestMaskGreaterThanRangePlusDelay)]       // 65372
        [Event(CosType.RasTamperPlusV8, EventCode.RasTamper)]         // 65374
        internal class RasSpecialCos : RasCos
        {
            public RasSpecialCos(EventCode eventCode) : base(eventCode)
            {
            }

            /// <summary>
            /// Only the offsets differ from RasCos; everything else, including the name merge and
            /// user info, comes from GetEventCosInfo.
            /// </summary>
            public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                var deviceNo = cosPacket[18];

                var dgp = cosPacket[17];

                return GetEventCosInfo(controllerId, dgp, deviceNo, cosPacket);
            }
        }
    #endregion

    #region Relay
        /// <summary>
        /// Handles relay health changes.
        /// </summary>
        [Event(CosType.RelayBecameUnhealthy, EventCode.RelayDeactivated)]       // 132
        [Event(CosType.RelayBecameHealthy, EventCode.RelayActivated)]       // 133
        internal class RelayCos : BaseCosEvent, IEventCosHandler
        {
            public RelayCos(EventCode eventCode)
            {
                _eventCode = eventCode;
                _deviceType = DeviceType.Relay;
            }

            /// <summary>
            /// The relay number is a 16-bit value at offset 12, three bytes before where
            /// InputSpecialCos reads its input number. No user or DGP details are added.
            /// </summary>
            public EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                int deviceNo = TcUtility.GetUInt16(cosPacket, 12);

                ParseCosInfo(controllerId, deviceNo, cosPacket);

                AddAreaInfo(controllerId, cosPacket);

                return _eventCosInfo;
            }
        }
    #endregion

    #region Special
        /// <summary>
        /// Reports that a panel, DGP or sub-DGP needs service.
        /// </summary>
        [Event(CosType.ServiceRequired, EventCode.ServiceRequired)]       // 65354
        internal class ServiceRequiredCos : DgpV8StyleCos
        {
            /// <summary>
            /// Panel is the starting device type; ParseCosInfo passes the sub-DGP number to
            /// SetDgpDeviceType before it builds the record.
            /// </summary>
            public ServiceRequiredCos(EventCode eventCode) : base(eventCode)
            {
                _deviceType = DeviceType.Panel;
            }

            public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
            {
                var dgp = TcUtility.GetByte(cosPacket, 17);
                var subDgp = TcUtility.GetByte(cosPacket, 18);
                // A sub-DGP of zero means the DGP itself is the device. For example, DGP 5 with
                // sub-DGP 0 gives device 5, while DGP 5 with sub-DGP 2 gives device 2.
                var deviceNo = subDgp == 0 ? dgp : subDgp;
                SetDgpDeviceType(controllerId, subDgp);
                ParseCosInfo(controllerId, deviceNo, cosPacket);

                if (subDgp != 0)
                {
                    // The extra sub-DGP labelling runs only when a sub-DGP is present.
                    DoSubDgpLabel(controllerId, deviceNo);
                }

                // Codes 1 and 2 have their own texts. Any other byte at offset 13 is shown as
                // "(Code: n)", so 7 gives "(Code: 7)".
                var cosNumber = TcUtility.GetByte(cosPacket, 13);
                var other = $"(Code: {cosNumber})";
                if (cosNumber == 1)
                {
                    other = "Voltage calibration required";
                }
                else if (cosNumber == 2)
                {
                    other = "Configuration corrupted";
                }

                AddAreaInfo(controllerId, cosPacket);

                // DGP details are added only when both numbers are non-zero, so an event for a
                // plain DGP, with sub-DGP 0, gets none.
                if (subDgp > 0 && dgp > 0)
                {
                    AddDgpInfo(controllerId, dgp);
                }

                // This appends, so any OtherInfo that the earlier steps set stays in front of the
                // service text.
                _eventCosInfo.EventInfoData.OtherInfo += other;
                return _eventCosInfo;
            }
        }
    #endregion
}
