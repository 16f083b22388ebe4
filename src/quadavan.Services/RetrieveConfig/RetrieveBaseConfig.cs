/*
 * Retrieves configuration records for a range of devices from an access controller and mirrors
 * them into the database as Device and DeviceConfig rows. SetParameterAsync must run first: it
 * takes the controller id from the start UID, copies cached controller data, builds the list of
 * requested record numbers, raises a Retrieving event and opens the database context that the
 * later calls use. Requests go out through SendToController, which repeats while the panel answers
 * Busy. ParseResponsePacket splits each reply into per-record packets, and each packet is stored
 * or updated. Each record number that is answered is removed from _requestList, so
 * RemoveRequestListNotInPanel can delete the devices the panel did not return.
 */
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig;
/// <summary>
/// Base for retrievals of one device type. Its virtual hooks (device type, name, sub type, record
/// number, packet decoding, shell header) let a derived class read its own record layout while this
/// class keeps the send, parse and store flow.
/// </summary>
internal abstract class RetrieveBaseConfig
{
    protected IServiceResourceManager ServiceResourceManager { get; }
    /// <summary>
    /// Starts as an empty record. SetParameterAsync fills it and defaults Model to TC16ME when the
    /// cache has no model.
    /// </summary>
    protected ControllerData _controllerData = new ControllerData();

    protected RetrieveDeviceMsg _msg;
    protected quadavanDbContext _dbContext;
    protected readonly ICommsConnection _commsConnection;
    protected readonly ILogger _logger = ServiceLogger.Instance.GetLogger();
    /// <summary>
    /// Record numbers still expected from the panel. ParseResponsePacketAsync removes each answered
    /// number, and whatever remains is treated as missing on the panel.
    /// </summary>
    protected List<int> _requestList = new List<int>();
    protected GalbevexProtocol.Header _header;
    /// <summary>
    /// Written to Enabled on every stored device as is, null included. A null _model instead leaves
    /// an existing device's Model unchanged.
    /// </summary>
    protected bool? _deviceEnabled = null;
    protected short? _model = null;

    public RetrieveBaseConfig(ICommsConnection commsConnection)
    {
        _commsConnection = commsConnection;
        ServiceResourceManager = IocManager.Instance.Resolve<IServiceResourceManager>();

    }

    public virtual async Task SetParameterAsync(RetrieveDeviceMsg msg)
    {
        _msg = msg;
        _controllerData.Id = UidHelper.GetControllerId(_msg.StartUid);
        _controllerData.Model = PanelModel.TC16ME;
        // A missing end UID makes the request a single record, so later range logic can always
        // read both ends.
        if (string.IsNullOrEmpty(_msg.EndUid))
        {
            _msg.EndUid = _msg.StartUid;
        }

        // The controller itself is addressed with parent 0 and its own id as the device number.
        string deviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessController, 0, _controllerData.Id);
        var controllerData = CachedManager.Instance.GetDbDeviceInfo(deviceUid);

        // When the cache has no entry for the controller, no request list is built and no event is
        // raised. _requestList then stays empty, so RemoveRequestListNotInPanel deletes nothing.
        if (controllerData is not null)
        {
            _controllerData.TenantId = controllerData.TenantId;
            _controllerData.RegionId = controllerData.RegionId;
            _controllerData.FirstAllowedRegionId = controllerData.FirstAllowedRegionId;
            _controllerData.SiteId = controllerData.SiteId;
            _controllerData.VersionNumber = controllerData.VersionNumber;
            if (controllerData.Model.HasValue)
            {
                _controllerData.Model = (PanelModel)controllerData.Model.Value;
            }

            BuildRequestingList();
            await RaiseRetrievingEventAsync();
        }

        // The context is created only after the list and event steps, which do not use it. Every
        // later method that touches _dbContext depends on this call having run.
        _dbContext = quadavanServiceDbContext.CreateDbContext();
    }

    protected virtual void BuildRequestingList()
    {
        // Fingerprint ranges add nothing, which leaves the delete step for missing records with
        // nothing to do.
        var deviceType = UidHelper.GetDeviceType(_msg.StartUid);
        if (deviceType != DeviceType.Fingerprint)
        {
            int start = UidHelper.GetDeviceNumber(_msg.StartUid);
            int end = UidHelper.GetDeviceNumber(_msg.EndUid);
            // Both ends are capped at 1008. For example, start 1000 and end 1200 give the nine
            // entries 1000 through 1008. If start is greater than end, nothing is added.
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
    /// Builds the event text from the start and end UIDs. For parent 3, start 5 and end 9 the
    /// controller info is " 3.[5:9]". With parent 0 or 16 it is " [5:9]", and for a single record
    /// it is " [5]".
    /// </summary>
    protected virtual Task RaiseRetrievingEventAsync(EventCode eventCode = EventCode.Retrieving, string reason = null)
    {
        string deviceUid = UidHelper.BuildDeviceUid(DeviceType.AccessController, 0, _controllerData.Id);

        EventCosInfo eventCosInfo = new EventCosInfo
        {
            DeviceUid = deviceUid,
            EventCode = eventCode,
            ControllerId = _controllerData.Id,
            RegionId = _controllerData.RegionId,
            EventInfoData = new()
        };

        DeviceType deviceType = UidHelper.GetDeviceType(_msg.StartUid);
        int start = UidHelper.GetDeviceNumber(_msg.StartUid);

        // Door numbers in the soft timezone range are reported as SoftTZ, both in DeviceAddress
        // and in the default reason text.
        if (deviceType == DeviceType.Door && TcUtility.IsSoftTimezoneRange(start))
        {
            deviceType = DeviceType.SoftTZ;
        }

        eventCosInfo.DeviceAddress = (int)deviceType;

        if (reason is null)
        {
            reason = $"{deviceType}";
            if (deviceType == DeviceType.UnifiedAccessGroup || deviceType == DeviceType.AccessGroup)
            {
                reason = $"{reason} {GetDeviceName(_msg.StartUid)}";
            }
        }

        if (start > 0)
        {
            int parentNo = UidHelper.GetParentNumber(_msg.StartUid);
            eventCosInfo.EventInfoData.ControllerInfo = (parentNo > 0 && parentNo != 16) ? $" {parentNo}.[{start}" : $" [{start}";
            if (_msg.EndUid != _msg.StartUid)
            {
                int end = UidHelper.GetDeviceNumber(_msg.EndUid);
                eventCosInfo.EventInfoData.ControllerInfo = $"{eventCosInfo.EventInfoData.ControllerInfo}:{end}";
            }
            eventCosInfo.EventInfoData.ControllerInfo = $"{eventCosInfo.EventInfoData.ControllerInfo}]";
        }

        eventCosInfo.EventInfoData.OtherInfo = reason;

        return EventServiceClient.RaiseEventAsync(eventCosInfo);
    }

    /// <summary>
    /// Looks up a group name with a fresh context on each call. It returns null for other device
    /// types, for an empty UID or when no row has that id.
    /// </summary>
    private string GetDeviceName(string deviceUid)
    {
        if (!string.IsNullOrEmpty(deviceUid))
        {
            var deviceType = UidHelper.GetDeviceType(deviceUid);
            int deviceId = UidHelper.GetDeviceNumber(deviceUid);
            var db = quadavanServiceDbContext.CreateDbContext();
            if (deviceType == DeviceType.UnifiedAccessGroup)
            {
                return db.UnifiedAccessGroups.Where(g => g.Id == deviceId).Select(g => g.Name).FirstOrDefault();
            }
            else if (deviceType == DeviceType.AccessGroup)
            {
                return db.ControllerAccessGroups.Where(g => g.Id == deviceId).Select(g => g.Name).FirstOrDefault();
            }
        }
        return null;
    }

    /// <summary>
    /// Splits a raw reply into packets shaped as [header, size, data...]. The reply is accepted
    /// only if the low nibble of byte 1 is zero; byte 5 holds the reply header. Entity replies go
    /// to ParseEntityResponsePacket, and CMD_CMD_RECV replies yield an empty list.
    /// </summary>
    public static List<byte[]> ParseResponsePacket(byte[] response)
    {
        List<byte[]> responsePacketList = new List<byte[]>();
        if (response != null && response.Length > 5 && (response[1] & 0x0F) == 0)
        {
            GalbevexProtocol.Header header = (GalbevexProtocol.Header)response[5];
            if (header == GalbevexProtocol.Header.CMD_ENTITY_RECV)
            {
                responsePacketList = ParseEntityResponsePacket(response);
            }
            else if (header != GalbevexProtocol.Header.CMD_CMD_RECV && response.Length > 6)
            {
                // In a single-record reply, byte 6 is the data size and data starts at byte 7, so
                // exactly one packet is produced.
                int pos = 7;
                int size = response[6];
                int tableSize = size;

                int lastRecord_Or_TotalRetrieveSize = 1;
                if (header == GalbevexProtocol.Header.CMD_MULTI_RECV)
                {
                    // A multi reply with a table size of zero returns empty here. This check also
                    // keeps the division below from dividing by zero.
                    if (response.Length <= 8 || response[8] == 0)
                    {
                        return responsePacketList;
                    }
                    header = (GalbevexProtocol.Header)response[7];
                    pos = 9;
                    tableSize = (int)response[8];
                    // In a multi reply, byte 7 is the real table header, byte 8 the record size
                    // and records start at byte 9. With size 22 and table size 10, (22 - 2) / 10
                    // gives two records, read from positions 9 and 19.
                    lastRecord_Or_TotalRetrieveSize = (size - 2) / tableSize;
                }

                for (int i = 0; i < lastRecord_Or_TotalRetrieveSize; i++)
                {
                    // A record that would run past the end of the buffer stops parsing, so a
                    // truncated reply keeps only its complete records.
                    if (pos + tableSize > response.Length)
                    {
                        break;
                    }

                    List<byte> lst = new List<byte>();
                    lst.Add((byte)header);
                    lst.Add((byte)tableSize);

                    for (int x = 0; x < tableSize; x++)
                    {
                        lst.Add(response[x + pos]);
                    }

                    responsePacketList.Add(lst.ToArray());
                    pos = pos + tableSize;
                }
            }
        }

        return responsePacketList;
    }
    /// <summary>
    /// Entity records start at offset 8. Each record's third byte gives the length of its remaining
    /// body, so the total length is that byte plus 3. A length byte of 5 yields an 8-byte record.
    /// Records are copied unchanged, with no header or size prepended.
    /// </summary>
    private static List<byte[]> ParseEntityResponsePacket(byte[] response)
    {
        int pos = 8;
        List<byte[]> responsePacketList = new List<byte[]>();

        while (response.Length > pos + 3)
        {
            int recordLength = response[pos + 2] + 3;
            if (pos + recordLength > response.Length)
            {
                break;
            }

            List<byte> lst = new List<byte>();
            for (int i = 0; i < recordLength; i++)
            {
                lst.Add(response[i + pos]);
            }

            responsePacketList.Add(lst.ToArray());
            pos = pos + lst.Count;
        }

        return responsePacketList;
    }

    protected virtual string GetDeviceUid(DeviceType deviceType, int recordNo)
    {
        return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, recordNo);
    }

    protected virtual string GetDeviceName(byte[] packet)
    {
        return null;
    }

    protected virtual DeviceType GetDeviceType(byte[] packet)
    {
        return UidHelper.GetDeviceType(_msg.StartUid);
    }

    protected virtual int GetConfigSubType(byte[] d)
    {
        return 0;
    }

    /// <summary>
    /// Creates or updates the Device row for one record, clears its cache entry and then writes its
    /// DeviceConfig. The device lookup matches the UID only.
    /// </summary>
    protected virtual async Task StoreRecord(byte[] packet, int recordNo)
    {
        string deviceUid = GetDeviceUid(GetDeviceType(packet), recordNo);
        string deviceName = GetDeviceName(packet);
        int subType = GetConfigSubType(packet);

        var entity = await _dbContext.Devices.FirstOrDefaultAsync(item => item.DeviceUid == deviceUid);
        if (entity is null)
        {
            // An empty name from the packet is replaced by the default name built from the device
            // type and UID, and only for new devices.
            if (string.IsNullOrEmpty(deviceName))
            {
                deviceName = UidHelper.BuildDefaultDeviceName(GetDeviceType(packet), deviceUid);
            }

            entity = new Device
            {
                CreationTime = DateTime.Now,
                DeviceUid = deviceUid,
                ParentId = _controllerData.Id,
                Type = GetDeviceType(packet),
                Name = deviceName,
                Address = recordNo,
                Enabled = _deviceEnabled,
                RegionId = _controllerData.FirstAllowedRegionId ?? CachedManager.Instance.GetSystemDefaultRegionId(),
                SiteId = _controllerData.SiteId, 
                TenantId = _controllerData.TenantId
            };

            if (_model != null)
            {
                entity.Model = _model;
            }

            await _dbContext.Devices.AddAsync(entity);
            // Saving first gives the new device its database Id, which the region mapping and the
            // config row both reference.
            await _dbContext.SaveChangesAsync();
            AddRegionMapping(_dbContext, RegionMapType.Device, entity.Id, entity.RegionId);
        }
        else
        {
            // A name, model or enabled value that differs is applied. An empty retrieved name or a
            // null _model leaves the stored value as it is.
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
            // The update is not saved here. The SaveChanges in CreateDeviceConfigAsync or
            // UpdateExistingConfig persists it together with the config.
            _dbContext.Devices.Update(entity);
        }

        await EventServiceClient.ClearDeviceCacheAsync(deviceUid);

        // The filter accepts configs whose SubType is null or equal to the requested one. Ordering
        // by the boolean puts false before true, so an exact SubType match is chosen over a null
        // one.
        var config = await _dbContext.DeviceConfigs.OrderBy(item => item.SubType != subType)
                        .FirstOrDefaultAsync(item => item.DeviceId == entity.Id && (item.SubType == null || item.SubType == subType) && !item.IsDeleted);

        if (config is null)
        {
            await CreateDeviceConfigAsync(packet, subType, entity);
        }
        else
        {
            // Clears the deleted flag on the owning device, then overwrites the config data in
            // place.
            config.Device.IsDeleted = false;
            UpdateExistingConfig(packet, config);
        }
    }

    /// <summary>
    /// Does nothing when regionId is null. Otherwise it saves the mapping at once on the given
    /// context, along with any other pending changes.
    /// </summary>
    protected void AddRegionMapping(quadavanDbContext db, RegionMapType regionMapType, int entityId, int? regionId)
    {
        if (regionId.HasValue)
        {
            db.RegionMaps.Add(new RegionMap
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

    protected virtual void UpdateExistingConfig(byte[] packet, DeviceConfig config)
    {
        config.ConfigData = DecodePacket(packet);
        _dbContext.DeviceConfigs.Update(config);
        _dbContext.SaveChanges();
    }

    /// <summary>
    /// Stores the packet as uppercase hex without separators, for example bytes 0x0A, 0xFF become
    /// "0AFF".
    /// </summary>
    protected virtual string DecodePacket(byte[] packet)
    {
        return BitConverter.ToString(packet).Replace("-", "");
    }

    /// <summary>
    /// For single and multi packets, offset 2 is the first data byte after the header and size
    /// bytes that ParseResponsePacket adds.
    /// </summary>
    protected virtual int GetCurrentRecord(byte[] packet)
    {
        int offset = 2;
        return TcUtility.GetByte(packet, ref offset);
    }

    /// <summary>
    /// Hook that may change the outgoing packet after the header and payload are added. The default
    /// leaves it unchanged.
    /// </summary>
    protected virtual void AddUnitShellHeader(List<byte> packet)
    {
    }

    /// <summary>
    /// Wait in milliseconds between resends while the panel reports Busy.
    /// </summary>
    protected virtual int GetBusyDelayTime() => 2000;

    protected virtual async Task<byte[]> SendToController(IList<byte> packet)
    {
        // A disabled controller yields null without sending, which callers treat the same as no
        // response.
        if (PanelService.IsControllerDisabled(_dbContext, _commsConnection.ControllerId))
        {
            return null;
        }

        bool isBusy = false;
        byte[] response = null;
        // There is no retry limit while the panel answers Busy. A null reply ends the loop and is
        // returned.
        do
        {
            if (isBusy)
            {
                await Task.Delay(GetBusyDelayTime());
            }

            response = await _commsConnection.SendPacketAsync(packet.ToArray());
            // Only a non-null reply can be Busy, so a null reply leaves the loop at once.
            isBusy = response is not null && GalbevexProtocol.GetResponseCode(response) == ResponseCode.Busy;

        } while (isBusy);

        return response;
    }

    /// <summary>
    /// Compares only the first byte of the request payload with the first byte of the first parsed
    /// packet, which is its header.
    /// </summary>
    protected virtual bool IsValidResponse(IList<byte> payload, IList<byte> response)
    {
        return payload.ElementAt(0) == response.ElementAt(0);
    }

    /// <summary>
    /// Returns the last record number stored, or -1 when the reply held no packets. A mismatched
    /// first packet throws NoResponse before anything is stored.
    /// </summary>
    protected async Task<int> ParseResponsePacketAsync(List<byte> payload, byte[] response)
    {
        int currentRecord = -1;

        List<byte[]> packets = ParseResponsePacket(response);

        if (packets.Count > 0)
        {
            if (!IsValidResponse(payload, packets.ElementAt(0)))
            {
                _logger?.LogError("Invadlid response. Request and response mismatched");
                throw new Exception($"{ErrorCode.NoResponse}");
            }

            foreach (byte[] packet in packets)
            {
                currentRecord = GetCurrentRecord(packet);
                // List.Remove drops only the first matching entry and does nothing if the number
                // was not requested.
                _requestList.Remove(currentRecord);
                await StoreRecord(packet, currentRecord);
            }
        }

        return currentRecord;
    }

    /// <summary>
    /// Frames the payload as [CMD_ENTITY_REQ, length, payload...] before the shell hook runs. The
    /// length is cast to a byte, so payloads over 255 bytes wrap. A null reply throws NoResponse.
    /// </summary>
    protected virtual async Task<int> RetrieveConfigDataAsync(List<byte> payload)
    {
        List<byte> packet = new List<byte>();
        packet.Add((byte)GalbevexProtocol.Header.CMD_ENTITY_REQ);
        packet.Add((byte)payload.Count);
        packet.AddRange(payload);
        AddUnitShellHeader(packet);

        byte[] response = await SendToController(packet.ToArray());
        if (response == null)
        {
            throw new Exception($"{ErrorCode.NoResponse}");
        }

        return await ParseResponsePacketAsync(payload, response);
    }
    protected virtual async Task UpdateEntityName(byte[] packet, int recordNo)
    {
        // Requires the name length in byte 2 to fit inside the packet before a name is read.
        if (packet.Length > 3 && packet[2] + 3 <= packet.Length)
        {
            DeviceType deviceType = GetDeviceType(packet);

            // The controller is addressed with parent 0, and any other device type by controller
            // id and record number.
            string deviceUid = (deviceType == DeviceType.AccessController) ?
                                    UidHelper.BuildDeviceUid(deviceType, 0, _controllerData.Id) :
                                    UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, recordNo);

            Device device = _dbContext.Devices.FirstOrDefault(item => item.DeviceUid == deviceUid && item.IsDeleted == false);
            if (device is not null)
            {
                // The name text starts at offset 3 and is as long as byte 2 says.
                string deviceName = TcUtility.GetName(packet, 3, packet[2]);
                if (IsNameDifferent(device.Name, deviceName))
                {
                    device.Name = deviceName;
                    _dbContext.Devices.Update(device);
                    _dbContext.SaveChanges();
                    await EventServiceClient.ClearDeviceCacheAsync(deviceUid);
                }
            }
        }
    }
    /// <summary>
    /// Compares only the first 30 characters of the stored name. A 35-character stored name whose
    /// first 30 characters equal the retrieved name counts as unchanged, so the full stored name is
    /// kept.
    /// </summary>
    protected bool IsNameDifferent(string dbName, string retrievedName)
    {
        return (dbName.Length > 30 ? dbName.Substring(0, 30) : dbName) != retrievedName;
    }
    /// <summary>
    /// Requests names in batches. The request carries the header and both range ends as
    /// little-endian 16-bit values.
    /// </summary>
    protected virtual async Task<ErrorCode> RetrieveEntityName(GalbevexProtocol.Header header)
    {
        ErrorCode errorCode = ErrorCode.NoError;

        int start = UidHelper.GetDeviceNumber(_msg.StartUid);
        int end = UidHelper.GetDeviceNumber(_msg.EndUid);

        while (start <= end)
        {
            List<byte> payload = new List<byte>();
            payload.Add((byte)GalbevexProtocol.Header.CMD_ENT_NAME_REQ);
            payload.Add((byte)header);
            payload.Add((byte)start);
            payload.Add((byte)(start >> 8));
            payload.Add((byte)end);
            payload.Add((byte)(end >> 8));

            List<byte> packet = new List<byte>();
            packet.Add((byte)GalbevexProtocol.Header.CMD_ENTITY_REQ);
            packet.Add((byte)payload.Count);
            packet.AddRange(payload);

            byte[] byteArray = await SendToController(packet.ToArray());
            if (byteArray == null)
            {
                // A missing reply is returned as NoResponse instead of thrown, and the loop stops.
                errorCode = ErrorCode.NoResponse;
                break;
            }

            List<byte[]> packetList = ParseResponsePacket(byteArray);
            if (packetList.Count > 0)
            {
                foreach (byte[] packets in packetList)
                {
                    // Each packet's first two bytes give its record number, and start keeps the
                    // last one. Adding 1000 then moves past the batch. For start 1, end 50 and a
                    // last record of 50, start becomes 1050 and the loop ends. With no packets,
                    // start moves from 1 to 1001.
                    start = BitConverter.ToUInt16(packets, 0);
                    await UpdateEntityName(packets, start);
                }
            }

            start += 1000;
        }
        return errorCode;
    }

    protected void CheckAndCreateFloorsRecord(int floorNo, int liftNo)
    {
        // Floor numbers up to 64 are allowed, or up to 120 on NAC models. Each allowed floor gets
        // both a lift floor record and a plain controller floor record.
        if (floorNo <= 64 || (TcUtility.IsNACModel(_controllerData.Model) && floorNo <= 120))
        {
            CheckAndCreateFloorRecord(floorNo, liftNo);
            CheckAndCreateFloorRecord(floorNo, 0);
        }

    }

    protected void CheckAndCreateFloorRecord(int floorNo, int liftNo = 0)
    {
        // A floor number of 255 or more is skipped.
        if (floorNo < 255)
        {
            string uid = UidHelper.BuildDeviceUid(DeviceType.ControllerFloor, _controllerData.Id, floorNo);

            bool isLiftRecord = (liftNo > 0);
            var deviceType = isLiftRecord ? DeviceType.LiftFloor : DeviceType.ControllerFloor;
            if (isLiftRecord)
            {
                // Lift floors are keyed by lift and floor, so the same floor number exists once
                // per lift.
                uid = UidHelper.BuildDeviceUid(DeviceType.LiftFloor, _controllerData.Id, liftNo, floorNo);
            }

            Device entity = _dbContext.Devices.FirstOrDefault(item => item.DeviceUid == uid && item.IsDeleted == false);
            if (entity is null)
            {
                entity = new Device
                {
                    CreationTime = DateTime.Now,
                    DeviceUid = uid,
                    ParentId = _controllerData.Id,
                    Type = deviceType,
                    Name = isLiftRecord? $"Lift {liftNo} Floor {floorNo}" : $"Floor {floorNo}",
                    Address = floorNo,
                    Enabled = _deviceEnabled,
                    RegionId = _controllerData.FirstAllowedRegionId ?? CachedManager.Instance.GetSystemDefaultRegionId(),
                    SiteId = _controllerData.SiteId,
                    TenantId = _controllerData.TenantId
                };
                _dbContext.Devices.Add(entity);
                _dbContext.SaveChanges();
                AddRegionMapping(_dbContext, RegionMapType.Device, entity.Id, entity.RegionId);
            }
            else
            {
                // Only the in-memory Type changes here. It is saved by the next SaveChanges on
                // this context.
                entity.Type = deviceType;
            }
        }
    }

    /// <summary>
    /// Removes this controller's devices of the requested type whose addresses were requested but
    /// not answered. For a request of 1 to 5 answered with 1, 2 and 4, the devices at addresses 3
    /// and 5 are removed together with their map elements.
    /// </summary>
    protected virtual void RemoveRequestListNotInPanel()
    {
        if (_requestList.Count > 0)
        {
            DeviceType deviceType = UidHelper.GetDeviceType(_msg.StartUid);

            Device[] itemToDelete = _dbContext.Devices
                .Where(x => (int)x.Type == (int)deviceType &&
                    x.ParentId == _controllerData.Id && x.Address.HasValue &&
                    _requestList.Contains(x.Address.Value) && x.IsDeleted == false)
                .ToArray();

            if (itemToDelete.Length != 0)
            {
                var deviceUids = itemToDelete.Select(x => x.DeviceUid).ToList();
                DeleteMapReferences(deviceUids);

                _dbContext.RemoveRange(itemToDelete);
                _dbContext.SaveChanges();
            }
        }
    }

    /// <summary>
    /// Removes map elements that point at the given UIDs and saves only when at least one matches.
    /// </summary>
    protected virtual void DeleteMapReferences(List<string> listUids)
    {
        if (listUids.Count > 0)
        {
            MapElement[] itemToDelete = _dbContext.MapElements.Where(x => listUids.Contains(x.DeviceUid)).ToArray();
            if (itemToDelete.Any())
            {
                _dbContext.RemoveRange(itemToDelete);
                _dbContext.SaveChanges();
            }
        }
    }

    /// <summary>
    /// Removes the children of a device on this controller, meaning every device whose UID begins
    /// with "{type}.{parent}.{address}.". The trailing dot keeps address 1 from matching address
    /// 10.
    /// </summary>
    protected virtual void DeleteSubDevices(Device umsDevice, DeviceType deviceType)
    {
        if(umsDevice.ParentId == _controllerData.Id)
        {
            string uidPrefix = $"{(int)deviceType}.{umsDevice.ParentId}.{umsDevice.Address}.";

            Device[] itemsToDelete = _dbContext.Devices
                .Where(x => x.DeviceUid.StartsWith(uidPrefix) &&
                    x.ParentId == _controllerData.Id &&
                    x.IsDeleted == false)
                .ToArray();

            if (itemsToDelete.Length != 0)
            {
                _dbContext.RemoveRange(itemsToDelete);
                _dbContext.SaveChanges();
            }
        }
    }
}
