/*
 * Shared parsing for change-of-state packets: fixed offsets locate the timestamp, door, area, user
 * and reader fields, and protected helpers turn device numbers into names through the device
 * cache. A handler first calls ParseCosInfo or DoCosInfo, which replaces _eventCosInfo with a new
 * event built from the device uid, name, region and packet time. The Add helpers then fill its
 * EventInfoData, so they must follow that call. Names containing a dotted number such as 1.2.3 are
 * swapped for type-and-number labels, and device number 16, the value of Byte5Offset, selects
 * different lookups in the DGP and RAS helpers.
 */
using Abp.Dependency;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    internal abstract class BaseCosEvent
    {
        /// <summary>
        /// Several positions share an index: DoorOffset equals Byte1Offset, AreaOffset equals
        /// Byte3Offset, UserOffset equals Byte4Offset and ReaderOffset equals Byte7Offset.
        /// </summary>
        protected const int DateTimeOffset = 7;
        protected const int DoorOffset = 12;
        protected const int AreaOffset = 14;
        protected const int UserOffset = 15;
        protected const int ReaderOffset = 18;

        protected const int Byte0Offset = 11;
        protected const int Byte1Offset = 12;
        protected const int Byte2Offset = 13;
        protected const int Byte3Offset = 14;
        protected const int Byte4Offset = 15;
        protected const int Byte5Offset = 16;
        protected const int Byte6Offset = 17;
        protected const int Byte7Offset = 18;

        /// <summary>
        /// Set by each subclass constructor; _eventCode goes into every event built here and
        /// _deviceType picks the uid type of the primary device.
        /// </summary>
        protected EventCode _eventCode;
        protected DeviceType _deviceType;
        /// <summary>
        /// The event under construction; each ParseCosInfo or DoCosInfo call replaces it, so one
        /// instance holds only the event of its latest packet.
        /// </summary>
        protected EventCosInfo _eventCosInfo;

        protected virtual string GetDeviceUid(int controllerId, int deviceNo)
        {
            return UidHelper.BuildDeviceUid(_deviceType, controllerId, deviceNo);
        }

        protected virtual string GetDeviceUid(int controllerId, int parentNumber, int deviceNo)
        {
            return UidHelper.BuildDeviceUid(_deviceType, controllerId, parentNumber, deviceNo);
        }

        /// <summary>
        /// Builds the event for a device addressed by controller and number alone; the label is
        /// computed before the name check, so the stored name and DeviceName get the same
        /// replacement.
        /// </summary>
        protected virtual void ParseCosInfo(int controllerId, int deviceNo, byte[] cosPacket)
        {
            var devUid = GetDeviceUid(controllerId, deviceNo);
            var devInfo = CachedManager.Instance.GetDeviceInfo(devUid);
            var fixedName = GetDeviceLabelForCos(controllerId, devInfo.Name, _deviceType, deviceNo);

            if (!string.IsNullOrEmpty(devInfo.Name))
            {
                // The match is unanchored on three or more dot-separated digit groups, so a name
                // like Door 1.2.3 also counts; such names are overwritten with the computed label
                // on the record returned by the cache.
                System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"\d+\.\d+\.\d+(\.\d+)*");
                if (regEx.IsMatch(devInfo.Name))
                {
                    devInfo.Name = fixedName;
                }
            }

            _eventCosInfo = new EventCosInfo
            {
                DeviceUid = devUid,
                ControllerId = controllerId,
                RegionId = GetRegionId(devInfo, controllerId),
                EventCode = _eventCode,
                OccurredTime = GalbevexProtocol.ExtractCosDateTime(cosPacket, DateTimeOffset),
                EventInfoData = new EventInfoData(),
                DeviceAddress = deviceNo,
                DeviceName = fixedName
            };
        }

        protected virtual void DoCosInfo(int controllerId, int parentNo, int deviceNo, byte[] cosPacket)
        {
            // With parent 16 and any type but DgpSubRas, the device is looked up by controller and
            // number alone through ParseCosInfo; otherwise the uid includes the parent, and the
            // rest matches ParseCosInfo.
            if (parentNo == Byte5Offset && _deviceType != DeviceType.DgpSubRas)
            {
                ParseCosInfo(controllerId, deviceNo, cosPacket);
                return;
            }
            var devUid = GetDeviceUid(controllerId, parentNo, deviceNo);
            var devInfo = CachedManager.Instance.GetDeviceInfo(devUid);
            var fixedName = GetDeviceLabelForCos(controllerId, devInfo.Name, _deviceType, deviceNo);

            if (!string.IsNullOrEmpty(devInfo.Name))
            {
                System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"\d+\.\d+\.\d+(\.\d+)*");
                if (regEx.IsMatch(devInfo.Name))
                {
                    devInfo.Name = fixedName;
                }
            }

            _eventCosInfo = new EventCosInfo
            {
                DeviceUid = devUid,
                ControllerId = controllerId,
                RegionId = GetRegionId(devInfo, controllerId),
                EventCode = _eventCode,
                OccurredTime = GalbevexProtocol.ExtractCosDateTime(cosPacket, DateTimeOffset),
                EventInfoData = new EventInfoData(),
                DeviceAddress = deviceNo,
                DeviceName = fixedName
            };
        }

        protected void AddAreaInfo(int controllerId, byte[] cosPacket)
        {
            var areaNumber = cosPacket[AreaOffset];
            // Area 0 leaves AreaInfo unset; an uncached area falls back to a label such as Area 5,
            // and a dotted cached name is relabelled the same way.
            if (areaNumber > 0)
            {
                var areaDevUid = UidHelper.BuildDeviceUid(DeviceType.Area, controllerId, areaNumber);
                CachedInfo areaInfo = CachedManager.Instance.GetDeviceInfo(areaDevUid);
                _eventCosInfo.EventInfoData.AreaInfo = GetDeviceLabelForCos(controllerId, areaInfo != null ? areaInfo.Name : $"{DeviceType.Area} {areaNumber}",DeviceType.Area, areaNumber);
            }
        }

        protected void AddDgpInfo(int controllerId, int dgpNumber)
        {
            // DGP 16 adds nothing; otherwise an empty name becomes DGP n, and the result
            // overwrites OtherInfo.
            if (dgpNumber != Byte5Offset)
            {
                string dgpName = GetDgpName(controllerId, dgpNumber);
                if (string.IsNullOrEmpty(dgpName))
                {
                    dgpName = $"DGP {dgpNumber}";
                }
                _eventCosInfo.EventInfoData.OtherInfo = GetDeviceLabelForCos(controllerId, dgpName, DeviceType.DgpSubDgp, dgpNumber);
            }
        }

        protected void AddDgpSubRasInfo(int controllerId, int dgpNumber, int subRasNumber)
        {
            // The DGP label is prefixed to the sub-RAS name unless it is already part of it; for
            // DGP 3 of unknown type and uncached sub RAS 2, the result is the DGP 3 label, a
            // space, then Sub RAS 2.
            string dgpName = GetDgpName(controllerId, dgpNumber);
            dgpName = GetDeviceLabelForCos(controllerId, dgpName, DeviceType.DgpSubDgp, dgpNumber);
            string subRasName = "";
            if (subRasNumber != 0)
            {
                // For DGP 16 the sub-RAS number is looked up as a controller-level RAS; otherwise
                // it is looked up as a RAS under that DGP.
                if (dgpNumber == Byte5Offset)
                {
                    string subRasUid = UidHelper.BuildDeviceUid(DeviceType.Ras, controllerId, subRasNumber);
                    CachedInfo subRasInfo = CachedManager.Instance.GetDeviceInfo(subRasUid);
                    subRasName = subRasInfo != null ? subRasInfo.Name : $"RAS {subRasNumber}";
                }
                else
                {
                    string subRasUid = UidHelper.BuildDeviceUid(DeviceType.DgpSubRas, controllerId, dgpNumber, subRasNumber);
                    CachedInfo subRasInfo = CachedManager.Instance.GetDeviceInfo(subRasUid);
                    subRasName = subRasInfo != null ? subRasInfo.Name : $"Sub RAS {subRasNumber}";
                }
            }
            subRasName = GetDeviceLabelForCos(controllerId, subRasName, DeviceType.DgpSubRas, subRasNumber);
            // An empty DGP name is contained in every string, so no prefix is added; a sub-RAS
            // number of 0 leaves only the DGP name followed by a space.
            if (!subRasName.Contains(dgpName))
            {
                subRasName = $"{dgpName} {subRasName}";
            }
            _eventCosInfo.EventInfoData.OtherInfo = subRasName;
        }

        protected void AddDgpSubDgpInfo(int controllerId, int dgpNumber, int subDgpNumber)
        {
            string fullName = GetDgpSubDgpLabel(controllerId, dgpNumber, subDgpNumber);
            _eventCosInfo.EventInfoData.OtherInfo = fullName;
        }

        /// <summary>
        /// Combines DGP and sub-DGP names without repeating text. Names A and B give A B, and
        /// identical names X give X sub DGP 2 for sub-DGP 2. Door and Door Left give Door Left,
        /// since the final check prefers a sub-DGP name that already contains the DGP name.
        /// </summary>
        protected string GetDgpSubDgpLabel(int controllerId, int dgpNumber, int subDgpNumber)
        {            
            string dgpName = GetDgpName(controllerId, dgpNumber);
           
            if (subDgpNumber > 0)
            {
                string subDgpName = GetSubDgpLabel(controllerId, dgpNumber, subDgpNumber);
                subDgpName = GetDeviceLabelForCos(controllerId, subDgpName, DeviceType.DgpSubDgp, subDgpNumber);
                if (!subDgpName.Contains(dgpName))
                {
                    dgpName = $"{dgpName} {subDgpName}";
                }
                else if (subDgpName == dgpName)
                {
                    dgpName = $"{dgpName} sub DGP {subDgpNumber}";
                }
                if (subDgpName.Contains(dgpName))
                {
                    dgpName = subDgpName;
                }
            }
            return dgpName;
        }

        protected string GetDgpName(int controllerId, int dgpNumber)
        {
            DeviceType dgpType = CachedManager.Instance.GetDgpType(controllerId, dgpNumber);
            // Returns empty for DGP 0 or below, and for DGP 16 unless its cached type is NAC; an
            // unknown type or a missing record gives DGP n with a trailing space.
            if (dgpNumber != Byte5Offset || dgpType == DeviceType.Nac)
            {
                if (dgpNumber > 0)
                {
                    if (dgpType != DeviceType.Unknown)
                    {

                        string dgpUid = UidHelper.BuildDeviceUid(dgpType, controllerId, dgpNumber);
                        CachedInfo dgpInfo = CachedManager.Instance.GetDeviceInfo(dgpUid);
                        if (dgpInfo == null)
                            return $"DGP {dgpNumber} ";
                        return GetDeviceLabelForCos(controllerId, dgpInfo.Name, dgpType, dgpNumber);
                        
                    }
                    else
                    {
                        return $"DGP {dgpNumber} ";
                    }
                }
            }
            return string.Empty;
        }

        protected string GetSubDgpName(int controllerId, int dgpNumber, int subDgp)
        {
            string dgpUid = UidHelper.BuildDeviceUid(DeviceType.DgpSubDgp, controllerId, dgpNumber, subDgp);
            CachedInfo dgpInfo = CachedManager.Instance.GetDeviceInfo(dgpUid);
            // Falls back to sub DGP n with a trailing space when the sub-DGP is not cached.
            if (dgpInfo == null)
                return $"sub DGP {subDgp} ";
            return GetDeviceLabelForCos(controllerId, dgpInfo.Name, DeviceType.DgpSubDgp, subDgp);
        }

        protected string GetSubDgpLabel(int controllerId, int dgpNumber, int subDgpNumber)
        {
            string name = "";
            if (subDgpNumber != 0)
            {
                DeviceType dgpType = CachedManager.Instance.GetDgpType(controllerId, dgpNumber);
                // When the parent is DGP 16 and not a NAC, the sub number is resolved as a
                // top-level DGP on the controller using its own cached type; otherwise it is a
                // sub-DGP uid under the parent, and sub-DGP 0 returns an empty string.
                if (dgpNumber == Byte5Offset && dgpType != DeviceType.Nac)
                {
                    DeviceType subType = CachedManager.Instance.GetDgpType(controllerId, subDgpNumber);
                    if (subType != DeviceType.Unknown)
                    {
                        string subDgpUid = UidHelper.BuildDeviceUid(subType, controllerId, subDgpNumber);
                        CachedInfo subDgpInfo = CachedManager.Instance.GetDeviceInfo(subDgpUid);
                        name = subDgpInfo != null ? subDgpInfo.Name : $"DGP {subDgpNumber}";
                    }
                    else
                    {
                        name = $"DGP {subDgpNumber}";
                    }
                    
                }
                else
                {
                    string subDgpUid = UidHelper.BuildDeviceUid(DeviceType.DgpSubDgp, controllerId, dgpNumber, subDgpNumber);
                    CachedInfo subDgpInfo = CachedManager.Instance.GetDeviceInfo(subDgpUid);
                    name = subDgpInfo != null ? subDgpInfo.Name : $"sub DGP {subDgpNumber}";
                }
            }
            return name;
        }

        protected void AddUserInfo(int controllerId, byte[] cosPacket)
        {
            // ToInt32 reads four bytes from offset 15, so the packet must hold at least 19 bytes.
            // Masking to 24 bits keeps bytes 15 to 17 on a little-endian machine and drops byte
            // 18, the reader byte, so the result is never negative.
            int userNumber = (BitConverter.ToInt32(cosPacket, UserOffset) & 0x00ffffff);
            // User 0 is recorded as system user and leaves CardHolderId and UserNumber unset.
            if (userNumber > 0)
            {
                CachedInfo userInfo = CachedManager.Instance.GetUserInfo(controllerId, userNumber);
                string fixedName = userInfo.Name;
                System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"\d+\.\d+\.\d+(\.\d+)*");
                if (!string.IsNullOrEmpty(fixedName))
                {
                    // A dotted user name is replaced with User n; an empty name is stored as is.
                    if (regEx.IsMatch(fixedName))
                    {
                        fixedName = $"User {userNumber}";
                    }
                }
                _eventCosInfo.EventInfoData.UserInfo = fixedName;
                _eventCosInfo.CardHolderId = userInfo.RecordId;
                _eventCosInfo.UserNumber = userNumber;
            }
            else
            {
                _eventCosInfo.EventInfoData.UserInfo = "system user";
            }
        }

        protected void AddFloorInfo(byte[] cosPacket)
        {
            // The floor number shares offset 12 with the door and DGP byte; floor 0 stores an
            // empty string.
            var floorNumber = TcUtility.GetByte(cosPacket, DoorOffset);
            if (floorNumber > 0)
            {
                _eventCosInfo.EventInfoData.FloorInfo = $"Floor {floorNumber}";
            }
            else  // If floorNumber is 0, use an empty string or default value
            {
                _eventCosInfo.EventInfoData.FloorInfo = "";
            }
        }

        protected void AddReaderInfo(int controllerId, int parentNumber, byte[] cosPacket)
        {
            string readerName;
            byte readerInOut = TcUtility.GetByte(cosPacket, ReaderOffset);
            // The low four bits give reader 1 to 15, and 0 leaves ReaderInfo unset. For hotel and
            // lodge locks, bit 7 picks IN or OUT, so byte 0x82 gives reader 2 IN, and OtherInfo
            // names the lock.
            int readerNumber = readerInOut & 0x0F;
            if (readerNumber > 0)
            {
                if (_deviceType == DeviceType.HotelDoorLock || _deviceType == DeviceType.LodgeDoorLock)
                {
                    string readerUid = UidHelper.BuildDeviceUid(DeviceType.Reader, controllerId, parentNumber, readerNumber);
                    CachedInfo readerInfo = CachedManager.Instance.GetDeviceInfo(readerUid);

                    readerName = GetDeviceLabelForCos(controllerId, readerInfo != null ? readerInfo.Name : $"Reader {readerNumber}" ,DeviceType.Reader, readerNumber);
                    readerName += ((0b10000000 & readerInOut) != 0) ? " IN" : " OUT";
                    _eventCosInfo.EventInfoData.OtherInfo = $"{_deviceType} {parentNumber}";
                }
                else
                {
                    if (_deviceType == DeviceType.Published)
                    {
                        // For Published devices, reader 2 turns an access granted or denied event
                        // into its duress form; only the event object changes, so _eventCode stays
                        // as registered for later packets.
                        if (readerNumber == 2)
                        {
                            //Duress
                            if (_eventCode == EventCode.AccessGrantedEvent || _eventCode == EventCode.AccessDeniedEvent)
                            {
                                _eventCosInfo.EventCode = (_eventCode == EventCode.AccessGrantedEvent) ? EventCode.DuressAccessGranted : EventCode.DuressAccessDenied;
                            }
                        }
                    }
                    readerName = $"Reader {readerNumber}";
                }
                _eventCosInfo.EventInfoData.ReaderInfo = readerName;
            }            
        }

        protected void AddRegionInfo(int controllerId, int regionNo)
        {
            _eventCosInfo.EventInfoData.RegionInfo = $"Region {regionNo}";
        }

        protected string GetDeviceLabelForCos(int controllerId, string deviceName, DeviceType deviceType, int deviceNo)
        {
            string fixedName = deviceName;
            // For names containing a dotted number with a device number above 0, builds a label
            // from type and number, such as Reader 4; names that are null, empty or undotted, or
            // that have number 0, come back unchanged.
            System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(@"\d+\.\d+\.\d+[\.\d]*");
            if (!string.IsNullOrEmpty(fixedName))
            {
                if (regEx.IsMatch(fixedName) && deviceNo > 0)
                {
                    if (deviceType == DeviceType.Panel)
                    {
                        // A panel label is Panel only for device 16 whose cached DGP type is not
                        // NAC; every other panel number gets NAC.
                        fixedName = deviceNo == Byte5Offset && CachedManager.Instance.GetDgpType(controllerId, deviceNo) != DeviceType.Nac ? "Panel" : "NAC";                        
                    }
                    else if (deviceType == DeviceType.DgpSubDgp)
                    {
                        fixedName = $"sub DGP {deviceNo}";
                    }
                    else if (deviceType == DeviceType.DgpSubRas)
                    {
                        fixedName = $"sub RAS {deviceNo}";
                    }
                    else
                    {
                        fixedName = $"{deviceType} {deviceNo}";
                    }
                }
            }
            return fixedName;
        }

        protected int? GetRegionId(CachedInfo deviceInfo, int controllerId)
        {
            // Without its own region, the device takes the region of its controller's panel
            // record, built with parent 0 and the controller id.
            if (!deviceInfo.RegionId.HasValue)
            {
                var ctrlUid = UidHelper.BuildDeviceUid(DeviceType.Panel, 0, controllerId);
                CachedInfo panel = CachedManager.Instance.GetDeviceInfo(ctrlUid);
                return panel.RegionId;
            }
            else
            {
                return deviceInfo.RegionId;
            }
        }

        protected int? GetRegionId(CachedInfo deviceInfo)
        {
            // A null record gives null; otherwise a device without a region uses its controller's
            // panel, or its own uid when the uid carries no controller id above 0.
            if (deviceInfo != null && deviceInfo.RegionId is null)
            {
                var uid = deviceInfo.Uid;
                string ctrlUid = UidHelper.GetControllerId(uid) > 0 ? UidHelper.BuildDeviceUid(DeviceType.Panel, 0, UidHelper.GetControllerId(uid)) : uid;
                CachedInfo panel = CachedManager.Instance.GetDeviceInfo(ctrlUid);
                return panel.RegionId;
            }
            else
            {
                return deviceInfo?.RegionId;
            }
        }
    }
}
