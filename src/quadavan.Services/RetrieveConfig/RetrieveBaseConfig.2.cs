/*
 * Pulls configuration records for a range of devices from a controller panel over a comms
 * connection, and stores them as Device and DeviceConfig rows. A subclass must call
 * SetParameterAsync first: it loads the controller's tenant, region and model from the cache,
 * builds the list of requested device numbers, raises a start event and creates the database
 * context. RetrieveConfigDataAsync frames and sends each request, SendToController repeats it
 * while the panel answers Busy, and ParseResponsePacket splits the reply into records. StoreRecord
 * then upserts each record, and the record's number is removed from _requestList. Numbers still in
 * that list afterwards can be deleted with RemoveRequestListNotInPanel.
 */
using Abp.Dependency;
using quadavan.ServiceCore.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;


namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Holds the state of one retrieval in instance fields, so an instance serves one request at a
    /// time. The virtual hooks (device type, name, subtype, decoding, extra header) let subclasses
    /// change how records are stored without changing the send and parse loop.
    /// </summary>
    internal abstract class RetrieveBaseConfig
    {
        /// <summary>
        /// Set by SetParameterAsync, which also fills EndUid when it is empty, so later code can
        /// always read both ends of the range.
        /// </summary>
        protected RetrieveDeviceMsg _msg;

        protected IServiceResourceManager ServiceResourceManager { get; }
        /// <summary>
        /// Stays null until the end of SetParameterAsync, so StoreRecord, SendToController and the
        /// delete helpers only work after that call.
        /// </summary>
        protected quadavanDbContext _dbContext;
        /// <summary>
        /// Id comes from StartUid; tenant, region, site and version stay at their defaults when the
        /// controller is not in the cache.
        /// </summary>
        protected ControllerData _controllerData = new ControllerData();
        protected readonly ICommsConnection _commsConnection;
        protected readonly ILogger _logger = ServiceLogger.Instance.GetLogger();
        protected TecomProtocol.Header _header;

        /// <summary>
        /// Both are copied onto devices by StoreRecord: _deviceEnabled is always written, even when
        /// null, while _model only overwrites when it is non-null.
        /// </summary>
        protected bool? _deviceEnabled;
        protected short? _model;
        /// <summary>
        /// Device numbers still expected from the panel; each parsed record removes its own number,
        /// so what is left was not returned.
        /// </summary>
        protected List<int> _requestList = new List<int>();

        /// <summary>
        /// The resource manager is resolved from the Abp IoC container, so the container must be
        /// initialised before any subclass is built.
        /// </summary>
        public RetrieveBaseConfig(ICommsConnection commsConnection)
        {
            _commsConnection = commsConnection;
            ServiceResourceManager = IocManager.Instance.Resolve<IServiceResourceManager>();
        }

        public virtual async Task SetParameterAsync(RetrieveDeviceMsg msg)
        {
            _msg = msg;
            _controllerData.Id = UidHelper.GetControllerId(_msg.StartUid);
            _controllerData.Model = PanelModel.Unspecified; // make this default value
            // An empty EndUid means a range of one device, which keeps BuildRequestingList and the
            // event text working for single requests.
            if (string.IsNullOrEmpty(_msg.EndUid))
            {
                _msg.EndUid = _msg.StartUid;
            }

            // Get controller Tenant Id for current controller
            var controllerUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerData.Id);
            var controller = CachedManager.Instance.GetDbDeviceInfo(controllerUid);
            if (controller != null)
            {
                _controllerData.TenantId = controller.TenantId;
                _controllerData.RegionId = controller.RegionId;
                _controllerData.FirstAllowedRegionId = controller.FirstAllowedRegionId;
                _controllerData.SiteId = controller.SiteId;
                _controllerData.VersionNumber = controller.VersionNumber;
                if (controller.Model != null)
                {
                    // The stored model value is cast straight to PanelModel; without a cached
                    // model it stays Unspecified, which matters for the NAC floor check below.
                    _controllerData.Model = (PanelModel)controller.Model.Value;
                }
            }           

            // Needs _msg and the filled EndUid, so it must run after the steps above.
            BuildRequestingList();


            // The start event is raised before _dbContext exists; the access group name lookup it
            // may do opens its own context for that reason.
            await RaiseRetrievingEventAsync();
            _dbContext = quadavanServiceDbContext.CreateDbContext();
        }

        protected virtual void BuildRequestingList()
        {
            // Society requests build no list, so RemoveRequestListNotInPanel deletes nothing for
            // them.
            if (UidHelper.GetDeviceType(_msg.StartUid) != DeviceType.Society)
            {
                var start = UidHelper.GetDeviceNumber(_msg.StartUid);
                var end = UidHelper.GetDeviceNumber(_msg.EndUid);

                // Both ends are capped at 1008. For example, start 5 and end 2000 give 5..1008,
                // which is 1004 entries; if start is past end, the list stays empty.
                if (start > 1008)
                {
                    start = 1008;
                }

                if (end > 1008)
                {
                    end = 1008;
                }

                for (int i = start; i <= end; i++)
                {
                    _requestList.Add(i);
                }
            }
        }

        /// <summary>
        /// Builds a controller-level event whose DeviceAddress holds the numeric device type, with
        /// range text in ControllerInfo and the reason in OtherInfo. The defaults report the start
        /// of an import.
        /// </summary>
        protected virtual async Task RaiseRetrievingEventAsync(EventCode eventCode = EventCode.ConImportStarted, string reason = null)
        {
            var uid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, _controllerData.Id);
            var eventData = new EventCosInfo
            {
                DeviceUid = uid,
                EventCode = eventCode,
                ControllerId = _controllerData.Id,
                RegionId = _controllerData.RegionId,
                EventInfoData = new EventInfoData()
            };

            var deviceType = UidHelper.GetDeviceType(_msg.StartUid);
            var deviceNumber = UidHelper.GetDeviceNumber(_msg.StartUid);
            // Floor numbers in the soft timezone range are reported as Timezone, both in the
            // address and in the default reason text.
            if (deviceType == DeviceType.Floor && TcUtility.IsSoftTimezoneRange(deviceNumber))
            {
                deviceType = DeviceType.Timezone;
            }
            eventData.DeviceAddress = (int)deviceType;

            // A caller-given reason is kept as is; the default is the type name, and access groups
            // also get their name appended, which may be empty if not found.
            if (reason == null)
            {
                reason = $"{deviceType}";
                if (deviceType == DeviceType.UnifiedAccessGroup || deviceType == DeviceType.ControllerAccessGroup)
                {
                    reason += " " + GetDeviceName(_msg.StartUid);
                }

            }

            // Device number 0 leaves ControllerInfo unset. Otherwise, with parent 3, device 12 and
            // end device 20, the text becomes " 3.[12:20]"; with parent 0 or 16 and a single
            // device it is " [12]".
            if (deviceNumber > 0)
            {
                var ctrlNumber = UidHelper.GetParentNumber(_msg.StartUid);
                eventData.EventInfoData.ControllerInfo = (ctrlNumber > 0 && ctrlNumber != 16) ? $" {ctrlNumber}.[{deviceNumber}" : $" [{deviceNumber}";

                if (_msg.EndUid != _msg.StartUid)
                {
                    var endDevice = UidHelper.GetDeviceNumber(_msg.EndUid);
                    eventData.EventInfoData.ControllerInfo += $":{endDevice}";
                }
                eventData.EventInfoData.ControllerInfo += "]";
            }

            // concise more info here
            eventData.EventInfoData.OtherInfo = reason;
            await EventServiceClient.RaiseEventAsync(eventData, false);
        }

        /// <summary>
        /// Returns the access group's name by id for the two access group types, and null for any
        /// other type, for an empty UID or when no row matches. It uses a fresh context because
        /// _dbContext is not yet created when it is called.
        /// </summary>
        private string GetDeviceName(string deviceUid)
        {
            if (!string.IsNullOrEmpty(deviceUid))
            {
                var deviceType = UidHelper.GetDeviceType(deviceUid);
                var deviceId = UidHelper.GetDeviceNumber(deviceUid);
                var context = quadavanServiceDbContext.CreateDbContext();
                if (deviceType == DeviceType.UnifiedAccessGroup)
                {
                    return context.UnifiedAccessGroups.Where(g => g.Id == deviceId).Select(g => g.Name).FirstOrDefault();
                }
                if (deviceType == DeviceType.ControllerAccessGroup)
                {
                    return context.ControllerAccessGroups.Where(g => g.Id == deviceId).Select(g => g.Name).FirstOrDefault();
                }
            }

            return null;
        }

        /// <summary>
        /// Splits a raw reply into record arrays. Each record has the header byte and length byte
        /// in front of the data, so its first data byte is at index 2. Replies that are too short,
        /// have a non-zero low nibble in byte 1, or use the Response header give an empty list.
        /// </summary>
        public static List<byte[]> ParseResponsePacket(byte[] response)
        {
            var list = new List<byte[]>();

            if (response == null || response.Length < 7 || (response[1] & 0x0F) != 0)
            {
                return list;
            }

            // Byte 5 carries the header that selects the layout; BigTable replies use their own
            // entry format.
            var header = (TecomProtocol.Header)response[5];

            if (header == TecomProtocol.Header.BigTable)
            {
                return ParseEntityResponsePacket(response);
            }

            if (header == TecomProtocol.Header.Response)
            {
                return list;
            }

            var offset = 7;
            var count = response[6];
            // Plain replies hold one record: byte 6 is its length and the data starts at byte 7.
            var len = count;
            var times = 1;
            // Multi-device replies put the inner header in byte 7 and the record length in byte 8.
            // A zero length is rejected before it can be used as a divisor.
            if (header == TecomProtocol.Header.MultiDevice)
            {
                if (response.Length < 9 || response[8] == 0)
                {
                    return list;
                }
                header = (TecomProtocol.Header)response[7];
                offset = 9;
                len = response[8];
                // The count in byte 6 includes the two inner bytes, so they are subtracted. For
                // example, count 22 and length 10 give 2 records, at bytes 9..18 and 19..28.
                times = (count - 2) / len;
            }

            for (int i = 0; i < times; i++)
            {
                // A record that would run past the buffer ends the loop, and the records before it
                // are kept.
                if (offset + len > response.Length)
                {
                    break;
                }
                var item = new List<byte>();
                // The header is put first so that IsValidResponse can compare it with the
                // request's first byte; the length is second and GetCurrentRecord reads the byte
                // after it.
                item.Add((byte)header);
                item.Add((byte)len);
                for (int j = 0; j < len; j++)
                {
                    item.Add(response[j + offset]);
                }
                list.Add(item.ToArray());
                offset += len;
            }

            return list;
        }

        /// <summary>
        /// BigTable entries start at offset 8. The byte at entry+2 gives the data length, and the
        /// whole entry, that length plus 3, is copied unchanged. For example, length 5 at offset 8
        /// gives bytes 8..15 and the next entry starts at 16. A truncated entry ends the loop.
        /// </summary>
        private static List<byte[]> ParseEntityResponsePacket(byte[] response)
        {
            var offset = 0x08;
            var list = new List<byte[]>();
            while (response.Length > offset + 3)
            {
                if (offset + response[offset + 2] + 3 > response.Length)
                {
                    break;
                }
                var item = new List<byte>();
                for (int i = 0; i < (response[offset + 2] + 3); i++)
                {
                    item.Add(response[i + offset]);
                }
                list.Add(item.ToArray());
                offset += item.Count;
            }

            return list;
        }

        /// <summary>
        /// Child device UID built from the type, this controller's id and the record number.
        /// </summary>
        protected virtual string GetDeviceUid(DeviceType deviceType, int recordNo)
        {
            return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, recordNo);
        }

        /// <summary>
        /// The default null makes StoreRecord use a generated name for new devices and keep the
        /// stored name on existing ones.
        /// </summary>
        protected virtual string GetDeviceName(byte[] packet)
        {
            return null;
        }


        /// <summary>
        /// The default takes every record to be of the requested range's type.
        /// </summary>
        protected virtual DeviceType GetDeviceType(byte[] packet)
        {
            return UidHelper.GetDeviceType(_msg.StartUid);
        }

        /// <summary>
        /// The subtype is part of the DeviceConfig key, so one device can hold several configs; the
        /// default keeps one config per device.
        /// </summary>
        protected virtual int GetConfigSubType(byte[] d)
        {
            return 0;
        }

        /// <summary>
        /// Upserts the device row for a record, clears its cache, then creates or rewrites the
        /// matching DeviceConfig.
        /// </summary>
        protected virtual async Task StoreRecord(byte[] packet, int recordNo)
        {
            var deviceType = GetDeviceType(packet);
            var deviceUid = GetDeviceUid(deviceType, recordNo);
            var deviceName = GetDeviceName(packet);
            var subType = GetConfigSubType(packet);
        
            // Soft-deleted rows are ignored, so a deleted device gets a new row rather than being
            // revived.
            var entity = await _dbContext.Devices.FirstOrDefaultAsync(item => item.DeviceUid == deviceUid && !item.IsDeleted);
            if (entity == null)
            {
                if (string.IsNullOrEmpty(deviceName))
                {
                    deviceName = UidHelper.BuildDefaultDeviceName(deviceType, deviceUid);
                }
                var address = UidHelper.GetDeviceNumber(deviceUid);

                entity = new Device()
                {
                    CreationTime = DateTime.Now,
                    DeviceUid = deviceUid,
                    ParentId = _controllerData.Id,
                    Type = deviceType,
                    Name = deviceName,
                    Address = address,
                    Enabled = _deviceEnabled,
                    RegionId = _controllerData.FirstAllowedRegionId ?? CachedManager.Instance.GetSystemDefaultRegionId(),
                    SiteId = _controllerData.SiteId,
                    TenantId = _controllerData.TenantId
                };
                
                if (_model != null)
                {
                    entity.Model = _model;
                }

                // The new device is saved before the region mapping is added because the mapping
                // needs its generated Id.
                await _dbContext.Devices.AddAsync(entity);
                await _dbContext.SaveChangesAsync();
                AddRegionMapping(_dbContext, RegionMapType.Device, entity.Id, entity.RegionId);
            }
            else
            {
                // A missing name or model never overwrites a stored value, while Enabled is always
                // synced to _deviceEnabled.
                if (entity.Name != deviceName && !string.IsNullOrEmpty(deviceName))
                {
                    entity.Name = deviceName;
                }
                if (entity.Model != _model && _model != null)
                {
                    entity.Model = _model;
                }

                if (entity.Enabled != _deviceEnabled)
                {
                    entity.Enabled = _deviceEnabled;
                }

                // This update is only written to the database by the SaveChanges in
                // CreateDeviceConfigAsync or UpdateExistingConfig, both of which follow.
                _dbContext.Devices.Update(entity);
            }
          

            // The cache is cleared once the device row has changed, before the config is stored.
            await EventServiceClient.ClearDeviceCacheAsync(deviceUid);
          
            var config = await _dbContext.DeviceConfigs.Where(item => item.DeviceId == entity.Id && item.SubType == subType && !item.IsDeleted).FirstOrDefaultAsync();
            if (config == null)
            {
                await CreateDeviceConfigAsync(packet, subType, entity);
            }
            else
            {
                config.DeviceData.IsDeleted = false;
                UpdateExistingConfig(packet, config);
            }
        }

        /// <summary>
        /// Adds a region map row and saves it at once; a null region adds nothing.
        /// </summary>
        protected void AddRegionMapping(quadavanDbContext db, RegionMapType regionMapType, int entityId, int? regionId)
        {
            if (regionId != null)
            {
                db.RegionMaps.Add(new RegionMap()
                {
                    RegionId = regionId.Value,
                    CreationTime = DateTime.UtcNow,
                    LastModificationTime = DateTime.UtcNow,
                    MapType = regionMapType,
                    PrimaryId = entityId
                });

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Stores the record as a new config row, with the hex text from DecodePacket, under the
        /// device's tenant.
        /// </summary>
        protected virtual async Task CreateDeviceConfigAsync(byte[] packet, int subType, Device entity)
        {
            _dbContext.DeviceConfigs.Add(new DeviceConfig
            {
                TenantId = entity.TenantId,
                DeviceId = entity.Id,
                SubType = subType,
                ConfigData = DecodePacket(packet)
            });
            await _dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Overwrites the stored hex and saves, which also writes any pending device update from
        /// StoreRecord.
        /// </summary>
        protected virtual void UpdateExistingConfig(byte[] packet, DeviceConfig config)
        {
            config.ConfigData = DecodePacket(packet);
            _dbContext.DeviceConfigs.Update(config);
            _dbContext.SaveChanges();
        }

        /// <summary>
        /// Turns the bytes into uppercase hex with no separators; for example, bytes 0x0A and 0x1F
        /// give "0A1F".
        /// </summary>
        protected virtual string DecodePacket(byte[] packet)
        {
            return BitConverter.ToString(packet).Replace("-", "");
        }


        /// <summary>
        /// Reads from index 2, the first data byte after the header and length that
        /// ParseResponsePacket puts in front, and uses it as the record number.
        /// </summary>
        protected virtual int GetCurrentRecord(byte[] packet)
        {
            var offset = 2;
            return TcUtility.GetByte(packet, ref offset);
        }

        /// <summary>
        /// Receives the whole framed packet after the payload has been added; by default it adds
        /// nothing.
        /// </summary>
        protected virtual void AddUnitShellHeader(List<byte> packet)
        {

        }

        /// <summary>
        /// Milliseconds to wait before each resend while the panel reports Busy.
        /// </summary>
        protected virtual int GetBusyDelayTime()
        {
            return 2000;
        }

        /// <summary>
        /// Returns null without sending when the controller is disabled, or when the connection
        /// gives no reply. There is no retry limit, so a panel that stays Busy keeps this loop
        /// running.
        /// </summary>
        protected virtual async Task<byte[]> SendToController(IList<byte> packet)
        {
            if (PanelService.IsControllerDisabled(_dbContext, _commsConnection.ControllerId))
            {
                return null;
            }

            var busy = false;
            byte[] response = null;
            do
            {
                if (busy)
                {
                    await Task.Delay(GetBusyDelayTime());
                }

                response = await _commsConnection.SendPacketAsync(packet.ToArray());
                // A null reply counts as not busy and ends the loop.
                busy = response != null && TecomProtocol.GetResponseCode(response) == ResponseCode.Busy;
            }
            while (busy);

            return response;
        }

        /// <summary>
        /// Compares the request's first byte with the parsed record's first byte, which is the
        /// header for non-BigTable replies.
        /// </summary>
        protected virtual bool IsValidResponse(IList<byte> payload, IList<byte> response)
        {
            return payload.ElementAt(0) == response.ElementAt(0);
        }

        /// <summary>
        /// Returns the last record number stored, or -1 when the reply held no records. A header
        /// mismatch on the first record throws, and no record is stored.
        /// </summary>
        protected async Task<int> ParseResponsePacketAsync(List<byte> payload, byte[] response)
        {
            var currentRecord = -1;

            var list = ParseResponsePacket(response);
            if (list.Count > 0)
            {
                if (!IsValidResponse(payload, list.ElementAt(0)))
                {
                    _logger?.LogError("Invadlid response. Request and response mismatched");
                    // The exception message is the error code name, so callers can tell it apart
                    // from a failed send.
                    throw new Exception($"{ErrorCode.DeviceNotConn}");
                }
                foreach (var item in list)
                {
                    currentRecord = GetCurrentRecord(item);
                    _requestList.Remove(currentRecord);
                    await StoreRecord(item, currentRecord);
                }
            }

            return currentRecord;
        }

        /// <summary>
        /// Frames the payload as assignment command, payload length, then payload; for example, a
        /// 6-byte payload gives an 8-byte packet. A null reply throws DeviceNotConn.
        /// </summary>
        protected virtual async Task<int> RetrieveConfigDataAsync(List<byte> payload)
        {
            var packet = new List<byte>();
            packet.Add((byte)TecomProtocol.Command.TecomAssignment);
            packet.Add((byte)payload.Count);
            packet.AddRange(payload);
           
            AddUnitShellHeader(packet);

            var response = await SendToController(packet.ToArray());
            if (response == null)
            {
                throw new Exception($"{ErrorCode.DeviceNotConn}");
            }
       
            return await ParseResponsePacketAsync(payload, response);
        }

        /// <summary>
        /// Needs the length byte at index 2 and that many name bytes from index 3. It only writes
        /// and clears the cache when the name differs.
        /// </summary>
        protected virtual async Task UpdateEntityName(byte[] packet, int recordNo)
        {
            if (packet.Length > 3 && (packet[2] + 3) <= packet.Length)
            {
                var deviceType = GetDeviceType(packet);
                // A controller record maps to the controller's own UID, which has parent 0; any
                // other record is a child of this controller.
                var deviceUid = deviceType == DeviceType.Controller ? UidHelper.BuildDeviceUid(deviceType, 0, _controllerData.Id) :
                UidHelper.BuildDeviceUid(deviceType, _controllerData?.Id ?? 0, recordNo);

                var entity = _dbContext.Devices.FirstOrDefault(item => item.DeviceUid == deviceUid && item.IsDeleted == false);
                if (entity != null)
                {
                    var name = TcUtility.GetName(packet, 3, packet[2]);
                    if (IsNameDifferent(entity.Name, name))
                    {
                        entity.Name = name;
                        _dbContext.Devices.Update(entity);
                        _dbContext.SaveChanges();
                        await EventServiceClient.ClearDeviceCacheAsync(deviceUid);
                    }
                }
            }
        }

        /// <summary>
        /// Only the first 30 characters of the stored name are compared, so a 35-character name
        /// whose start matches the retrieved name counts as unchanged.
        /// </summary>
        protected bool IsNameDifferent(string dbName, string retrievedName)
        {
            var name = dbName.Length > 30 ? dbName.Substring(0, 30) : dbName;
            return name != retrievedName;
        }

        /// <summary>
        /// Asks for names from start to end, sending each number as two bytes with the low byte
        /// first. After each reply it continues one past the last record returned, so a partial
        /// reply is followed up.
        /// </summary>
        protected virtual async Task<ErrorCode> RetrieveEntityName(TecomProtocol.Header header)
        {
            ErrorCode result = ErrorCode.NoError;

            var deviceStart = UidHelper.GetDeviceNumber(_msg.StartUid);
            var deviceEnd = UidHelper.GetDeviceNumber(_msg.EndUid);

            while (result == ErrorCode.NoError && deviceStart <= deviceEnd)
            {
                var payload = new List<byte>
                {
                    (byte)TecomProtocol.Command.ConfigUpload,
                    (byte)header,
                    (byte)deviceStart,
                    (byte)(deviceStart >> 8),
                    (byte)deviceEnd,
                    (byte)(deviceEnd >> 8)
                };

                var packet = new List<byte>();
                packet.Add((byte)TecomProtocol.Command.TecomAssignment);
                packet.Add((byte)payload.Count);
                packet.AddRange(payload);

                var response = await SendToController(packet.ToArray());
                if (response == null)
                {
                    result = ErrorCode.DeviceNotConn;
                    break;
                }

                var list = ParseResponsePacket(response);
                if (list.Count > 0)
                {
                    foreach (var item in list)
                    {
                        // Takes the record number from the first two bytes of each parsed item, in
                        // machine byte order, so the next request starts after it.
                        deviceStart = BitConverter.ToUInt16(item, 0);
                        await UpdateEntityName(item, deviceStart);
                    }
                }

                // With an empty reply this still moves on by one, so the loop always reaches the
                // end of the range.
                deviceStart += 1;
            }

            return result;
        }

        /// <summary>
        /// Floor numbers above 0x40 are skipped unless the model is NAC and the number is at most
        /// 0x78; for example, 0x50 is kept on NAC only, and 0x80 is always skipped. It creates both
        /// the per-lift floor and the plain floor.
        /// </summary>
        protected void CheckAndCreateFloorsRecord(int floorNo, int liftNo)
        {
            if (floorNo > 0x40 && (!TcUtility.IsNACModel(_controllerData.Model) || floorNo > 0x78))
            {
                return;
            }

            CheckAndCreateFloorRecord(floorNo, liftNo);

            CheckAndCreateFloorRecord(floorNo);
        }

        /// <summary>
        /// Numbers of 0xFF or more are ignored. A lift number gives a FloorPerLift UID that also
        /// holds the lift number.
        /// </summary>
        protected void CheckAndCreateFloorRecord(int floorNo, int liftNo = 0)
        {
            if (floorNo >= 0xFF)
            {
                return;
            }

            var deviceUid = UidHelper.BuildDeviceUid(DeviceType.Floor, _controllerData.Id, floorNo);
            var hasLiftNo = liftNo > 0;
            var deviceType = hasLiftNo ? DeviceType.FloorPerLift : DeviceType.Floor;
            if (hasLiftNo)
            {
                deviceUid = UidHelper.BuildDeviceUid(DeviceType.FloorPerLift, _controllerData.Id, liftNo, floorNo);
            }

            var floorDevice = _dbContext.Devices.FirstOrDefault(item => item.DeviceUid == deviceUid && item.IsDeleted == false);
            if (floorDevice == null)
            {
                floorDevice = new Device()
                {
                    CreationTime = DateTime.Now,
                    DeviceUid = deviceUid,
                    ParentId = _controllerData.Id,
                    Type = deviceType,
                    Name = hasLiftNo ? $"Lift {liftNo} Floor {floorNo}" : $"Floor {floorNo}",
                    Address = floorNo,
                    Enabled = _deviceEnabled,
                    RegionId = _controllerData.FirstAllowedRegionId ?? CachedManager.Instance.GetSystemDefaultRegionId(),
                    SiteId = _controllerData.SiteId,
                    TenantId = _controllerData.TenantId
                };

                _dbContext.Devices.Add(floorDevice);
                _dbContext.SaveChanges();
                AddRegionMapping(_dbContext, RegionMapType.Device, floorDevice.Id, floorDevice.RegionId);
            }
            else
            {
                // An existing floor only has its type set, and this is not saved here; it relies
                // on the caller's next SaveChanges.
                floorDevice.Type = deviceType;
            }
        }

        /// <summary>
        /// Deletes devices of the request's type on this controller whose address is still in
        /// _requestList, meaning they were requested but not returned. It should run only after
        /// every reply has been parsed, and map elements are removed first.
        /// </summary>
        protected virtual void RemoveRequestListNotInPanel()
        {
            if (_requestList.Count > 0)
            {
                var deviceType = UidHelper.GetDeviceType(_msg.StartUid);
                var deviceEntities = _dbContext.Devices.Where(x => x.Type == deviceType && x.ParentId == _controllerData.Id && x.Address != null && _requestList.Contains((int)x.Address) && x.IsDeleted == false).ToArray();
                if (deviceEntities.Length > 0)
                {
                    var listUids = deviceEntities.Select(x => (string)x.DeviceUid).ToList();
                    DeleteMapReferences(listUids);

                    _dbContext.RemoveRange(deviceEntities);
                    _dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Removes map elements that point at the given UIDs and saves; an empty list does nothing.
        /// </summary>
        protected virtual void DeleteMapReferences(List<string> listUids)
        {
            if (listUids.Count > 0)
            {
                var mapElements = _dbContext.MapElements.Where(x => listUids.Contains(x.DeviceUid)).ToArray();
                if (mapElements.Any())
                {
                    _dbContext.RemoveRange(mapElements);
                    _dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Only a device owned by this controller has children removed. The prefix has the form
        /// "type.parent.address."; for example, type 5, parent 3 and address 7 give "5.3.7.", which
        /// matches that device's child UIDs.
        /// </summary>
        protected virtual void DeleteSubDevices(Device umsDevice, DeviceType deviceType)
        {
            if (umsDevice.ParentId == _controllerData.Id)
            {
                string uidPrefix = $"{(int)deviceType}.{umsDevice.ParentId}.{umsDevice.Address}.";
                var deviceEntities = _dbContext.Devices.Where(x => x.DeviceUid.StartsWith(uidPrefix) && x.ParentId == _controllerData.Id && x.IsDeleted == false).ToArray();
                if (deviceEntities.Length > 0)
                {
                    _dbContext.RemoveRange(deviceEntities);
                    _dbContext.SaveChanges();
                }
            }
        }

    }
}
