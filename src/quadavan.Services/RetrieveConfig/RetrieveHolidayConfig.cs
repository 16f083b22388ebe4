using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig;

/// <summary>
/// Keeps holiday devices and their controller slot links in step with the panel's holiday records.
/// Record parsing depends on whether the controller is a NAC model, whose packets carry one extra
/// leading byte.
/// </summary>
[ConfigAttribute(DeviceType.Holiday)]
internal class RetrieveHolidayConfig : RetrieveCommonConfig
{
    protected string _identity;

    protected string _inProgressKey;

    protected SubHeader _nacSubHeader;

    public RetrieveHolidayConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _header = Header.Holiday;
        _nacSubHeader = SubHeader.ChangeHolidays;
        _inProgressKey = "Holiday";
    }

    protected override int GetCurrentRecord(byte[] packet)
    {
        // NAC packets have one more header byte, so the record number sits at offset 3 instead of
        // 2.
        var offset = TcUtility.IsNACModel(_controllerData.Model) ? 3 : 2;

        return TcUtility.GetByte(packet, ref offset);
    }

    protected override List<byte> BuildRetrievePayload(int start, int end)
    {
        if (TcUtility.IsNACModel(_controllerData.Model))
        {
            // NAC models use their own request layout: the fixed byte 163, the sub-header, then
            // the start and end record numbers.
            var payload = new List<byte>
            {
                163,
                (byte)_nacSubHeader
            };
            AddRecordNumber(payload, start);
            AddRecordNumber(payload, end);
            return payload;
        }

        return base.BuildRetrievePayload(start, end);
    }

    public override async Task<ErrorCode> ExecuteCommandAsync()
    {
        // Names are only retrieved for non-NAC models.
        RetrieveName = !TcUtility.IsNACModel(_controllerData.Model);

        // Before we start this retrieve process we need to wait till other retrieves are not happening
        ErrorCode erc;

        // Retries every 2 seconds with no limit while the database can't be reached. Any other
        // result, including a refusal, goes ahead with the retrieve.
        do
        {
            erc = await PanelCommsServiceClient.RegisterRetrieveInProgress(_inProgressKey);

            // However if there was an error accessing the database lets wait before trying again
            // Anything else we should just proceed anyway
            if (erc is ErrorCode.CouldNotAccess)
            {
                await Task.Delay(2000);
            }
        } while (erc is ErrorCode.CouldNotAccess);

        try
        {
            // Now we can proceed with the standard retrieve process
            erc = await base.ExecuteCommandAsync();
        }
        finally
        {
            // No matter what the error code, or an exception, we should unregister the service
            await PanelCommsServiceClient.UnregisterRetrieveInProgress(_inProgressKey);
        }

        // Now that we are done we can return the original error code
        return erc;
    }

    protected override async Task UpdateEntityName(byte[] packet, int recordNo)
    {
        // Byte 2 is the name length and the name starts at byte 3. A length of 5 needs at least 8
        // bytes, so shorter or truncated packets are ignored.
        if (packet.Length <= 3 || packet[2] + 3 > packet.Length)
        {
            return;
        }

        var deviceType = GetDeviceType(packet);
        var entity = await (from dev in _dbContext.Devices
            join link in _dbContext.TimezoneHolidayLinks on dev.Id equals link.DeviceId
            where (int)dev.Type == (int)deviceType && link.ControllerId == _controllerData.Id && link.RecordNo == recordNo && dev.IsDeleted == false
            select new { dev }).FirstOrDefaultAsync();
        if (entity is null)
        {
            return;
        }

        var strTemp = Encoding.UTF8.GetString(packet, 3, packet[2]);
        if (!IsNameDifferent(entity.dev.Name, strTemp))
        {
            return;
        }

        entity.dev.Name = strTemp;
        _dbContext.Devices.Update(entity.dev);

        await _dbContext.SaveChangesAsync();
    }

    protected override string DecodePacket(byte[] packet)
    {
        //Parse raw holiday data
        var holidayData = new HolidayData();
        // Field data also starts one byte later on NAC models.
        var offset = TcUtility.IsNACModel(_controllerData.Model) ? 4 : 3;

        holidayData.StartDay = TcUtility.GetByte(packet, ref offset);
        holidayData.StartMonth = TcUtility.GetByte(packet, ref offset);
        holidayData.StartYear = TcUtility.GetByte(packet, ref offset);
        holidayData.EndDay = TcUtility.GetByte(packet, ref offset);
        holidayData.EndMonth = TcUtility.GetByte(packet, ref offset);
        holidayData.EndYear = TcUtility.GetByte(packet, ref offset);
        holidayData.HolidayTypes = TcUtility.GetByte(packet, ref offset);
        holidayData.Flags = TcUtility.GetByte(packet, ref offset);

        //Marshal this raw data into a json string to save in the db.
        var strTemp = System.Text.Json.JsonSerializer.Serialize(holidayData);

        //The holiday doesn't have its own identity
        //and we can't depend on its record number to stay
        //the same for the life of the piece of equipment.
        //So let's at least create a checksum of its raw data
        //that should ensure some uniqueness.
        var newPacket = new byte[packet.Length - 3];
        // The checksum covers everything after the first three bytes. Identical holiday content in
        // any slot gives the same identity.
        System.Array.Copy(packet, 3, newPacket, 0, newPacket.Length);
        // This sets the identity as a side effect. StoreRecord relies on DecodePacket having run
        // before it queries by identity.
        _identity = TcUtility.GenerateChecksum(newPacket);

        return strTemp;
    }

    protected void RemoveRequestListNotInPanel(DeviceType deviceType)
    {
        // With an empty list the query is skipped.
        if (_requestList.Count > 0)
        {
            // Only the slot links are removed. The holiday devices themselves stay.
            var entitiesToRemove = (from dev in _dbContext.Devices
                join link in _dbContext.TimezoneHolidayLinks on dev.Id equals link.DeviceId
                where (int)dev.Type == (int)deviceType && link.ControllerId == _controllerData.Id && _requestList.Contains(link.RecordNo) && dev.IsDeleted == false
                select link).ToArray();
            if (entitiesToRemove.Length > 0)
            {
                _dbContext.RemoveRange(entitiesToRemove);
                _dbContext.SaveChanges();
            }
        }
    }

    protected override void RemoveRequestListNotInPanel()
    {
        RemoveRequestListNotInPanel(DeviceType.Holiday);
    }

    protected override async Task StoreRecord(byte[] packet, int recordNo)
    {
        var deviceType = GetDeviceType(packet);
        // This must run before the queries below, because it sets _identity.
        var deserializedPacket = DecodePacket(packet);

        // The same holiday is already linked to this slot, nothing to do
        var alreadyLinked = (from dev in _dbContext.Devices
            join link in _dbContext.TimezoneHolidayLinks on dev.Id equals link.DeviceId
            where (int)dev.Type == (int)deviceType && dev.Identity == _identity && link.ControllerId == _controllerData.Id && link.RecordNo == recordNo && dev.IsDeleted == false
            select link).Any();
        if (alreadyLinked)
        {
            return;
        }

        // Find the Device record by "Type <=> Identity"
        var entity = await _dbContext.Devices.FirstOrDefaultAsync(item => item.Identity == _identity && (int)item.Type == (int)deviceType && !item.IsDeleted);

        // A device already linked to another slot of this controller can't be reused
        if (entity is not null)
        {
            // A holiday linked to a different slot on this controller is not reused. Reusing it
            // would make two slots share one device.
            var otherLink = await _dbContext.TimezoneHolidayLinks.FirstOrDefaultAsync(item => item.DeviceId == entity.Id && item.ControllerId == _controllerData.Id && item.RecordNo != recordNo);
            if (otherLink is not null)
            {
                entity = null;
            }
        }

        // None found so let's try and find the Device record by its slot instead
        if (entity is null)
        {
            // This falls back to whatever device already occupies this slot and overwrites its
            // identity with the new checksum.
            entity = await UpdateExistingRecordBySlotAsync(deviceType, recordNo, deserializedPacket);
        }

        // Still not found? Create the Device record
        if (entity is null)
        {
            var newName = $"{deviceType}-{recordNo}";
            // Names are capped at 30 characters. For example, "Holiday-12" is 10 characters and is
            // kept whole.
            newName = newName.Length > 30 ? newName.Substring(0, 30) : newName;

            entity = new Device
            {
                CreationTime = DateTime.Now,
                Type = deviceType,
                Name = newName,
                Identity = _identity,
                RegionId = _controllerData.FirstAllowedRegionId ?? CachedManager.Instance.GetSystemDefaultRegionId(),
                SiteId = _controllerData.SiteId,
                TenantId = _controllerData.TenantId
            };

            // Only packets whose first byte is 0x3F get a parent controller and the 16-bit value
            // at offset 3 as address.
            if (TcUtility.GetByte(packet, 0) == 0x3F)
            {
                entity.ParentId = _controllerData.Id;
                entity.Address = TcUtility.GetUInt16(packet, 3);
                entity.DeviceUid = _identity;
            }

            await _dbContext.Devices.AddAsync(entity);
            // This save assigns entity.Id, which the config row below needs.
            await _dbContext.SaveChangesAsync();

            if (!string.IsNullOrEmpty(deserializedPacket))
            {
                await _dbContext.DeviceConfigs.AddAsync(new DeviceConfig
                {
                    DeviceId = entity.Id,
                    TenantId = entity.TenantId,
                    ConfigData = deserializedPacket
                });
            }

            await _dbContext.SaveChangesAsync();
        }
        else
        {
            if (TcUtility.GetByte(packet, 0) == 0x3F)
            {
                entity.ParentId = _controllerData.Id;
                entity.Address = TcUtility.GetUInt16(packet, 3);
                _dbContext.Devices.Update(entity);
            }
        }

        // find the matching link
        var holidayLink = await (from dev in _dbContext.Devices
            join link in _dbContext.TimezoneHolidayLinks on dev.Id equals link.DeviceId
            where link.ControllerId == _controllerData.Id && link.RecordNo == recordNo && dev.Type == deviceType && dev.IsDeleted == false
            select link).FirstOrDefaultAsync();

        // create the link
        if (holidayLink is null)
        {
            holidayLink = new TimezoneHolidayLink
            {
                DeviceId = entity.Id,
                ControllerId = _controllerData.Id,
                RecordNo = recordNo
            };

            await _dbContext.TimezoneHolidayLinks.AddAsync(holidayLink);
        }
        else
        {
            // This accounts for devices that suddenly change their identity, in which case we should just leave our link to point at the slot it is in
            holidayLink.DeviceId = entity.Id;
            _dbContext.TimezoneHolidayLinks.Update(holidayLink);
        }

        await _dbContext.SaveChangesAsync();
    }

    private async Task<Device> UpdateExistingRecordBySlotAsync(DeviceType deviceType, int recordNo, string configData)
    {
        var item = await (from dev in _dbContext.Devices
            join link in _dbContext.TimezoneHolidayLinks on dev.Id equals link.DeviceId
            where (int)dev.Type == (int)deviceType && link.ControllerId == _controllerData.Id && link.RecordNo == recordNo && dev.IsDeleted == false
            select dev).FirstOrDefaultAsync();
        if (item is null)
        {
            return null;
        }

        item.Identity = _identity;
        _dbContext.Devices.Update(item);

        // Empty config data leaves any existing config untouched.
        if (!string.IsNullOrEmpty(configData))
        {
            var config = await _dbContext.DeviceConfigs.FirstOrDefaultAsync(c => c.DeviceId == item.Id);
            if (config != null)
            {
                config.ConfigData = configData;
                _dbContext.DeviceConfigs.Update(config);
            }
            else
            {
                await _dbContext.DeviceConfigs.AddAsync(new DeviceConfig
                {
                    DeviceId = item.Id,
                    TenantId = item.TenantId,
                    ConfigData = configData
                });
            }
        }

        await _dbContext.SaveChangesAsync();

        return item;
    }
}
