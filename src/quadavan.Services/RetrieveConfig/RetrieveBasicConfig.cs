/*
 * Decodes panel replies for area, area-group, area-link and auto access/secure records into JSON
 * config strings. Each class sets its protocol header in the constructor, and the inherited
 * retrieval code calls DecodePacket on each reply to turn the packet's fixed-offset fields into a
 * data object. The area and area-link classes also override name handling. When a record's name
 * differs from the stored one, the non-deleted device row is updated, saved, and its event-service
 * cache entry is cleared. On Pathway panels, and always for area links, a single name is written
 * to both the area device and the area-link device that share the record number.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using Abp.Dependency;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Common;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// The AreaConfig attribute maps that device type to this decoder.
    /// </summary>
    [ConfigAttribute(DeviceType.AreaConfig)]
    class RetrieveAreaConfig : RetrieveCommonConfig
    {
        public RetrieveAreaConfig(ICommsConnection commsConnection) : base(commsConnection) 
        {
            _header = TecomProtocol.Header.Area;
        }

        /// <summary>
        /// Fields are read one after another from offset 5, with each GetByte advancing index by
        /// one. The sixteen single-byte fields therefore fill offsets 5 to 20, and the account code
        /// starts at offset 21.
        /// </summary>
        protected override string DecodePacket(byte[] packet)
        {
            var areaData = new AreaData();
            var index = 5;

            areaData.ExitTime = TcUtility.GetByte(packet, ref index);
            areaData.EntryTime = TcUtility.GetByte(packet, ref index);
            areaData.E_Access = TcUtility.GetByte(packet, ref index);
            areaData.E_Unsealed = TcUtility.GetByte(packet, ref index);
            areaData.E_Isolate = TcUtility.GetByte(packet, ref index);
            areaData.E_SecureAlarm = TcUtility.GetByte(packet, ref index);
            areaData.E_AccessAlarm = TcUtility.GetByte(packet, ref index);
            areaData.E_LocalAlarm = TcUtility.GetByte(packet, ref index);
            areaData.E_Exit = TcUtility.GetByte(packet, ref index);
            areaData.E_Entry = TcUtility.GetByte(packet, ref index);
            areaData.E_Warning = TcUtility.GetByte(packet, ref index);
            areaData.E_Camera = TcUtility.GetByte(packet, ref index);
            areaData.E_PreAlarm = TcUtility.GetByte(packet, ref index);
            areaData.OutTZ = TcUtility.GetByte(packet, ref index);
            areaData.AccessTime = TcUtility.GetByte(packet, ref index);
            areaData.E_Siren = TcUtility.GetByte(packet, ref index);
            // The account code is the only two-byte field, so PerimeterArea sits at offset 23 and
            // PreferredCamera at offset 24.
            areaData.AccountCode = TcUtility.GetUInt16(packet, ref index);
            areaData.PerimeterArea = TcUtility.GetByte(packet, ref index);
            areaData.PreferredCamera = TcUtility.GetByte(packet, ref index);

            return JsonSerializer.Serialize(areaData);
        }

        /// <summary>
        /// The base name update runs first; a Pathway panel then also copies the name onto the
        /// area-link device with the same record number.
        /// </summary>
        protected async override Task UpdateEntityName(byte[] packet, int recordNo)
        {
            await base.UpdateEntityName(packet, recordNo);

            if (_controllerData.Model == PanelModel.Pathway)
            {
                await UpdateAreaLinkName(packet, recordNo);
            }
        }

        /// <summary>
        /// Byte 2 of the packet holds the name length, and the name text starts at byte 3.
        /// </summary>
        private async Task UpdateAreaLinkName(byte[] packet, int recordNo)
        {
            // The check ensures the declared name fits inside the packet. For example, a 10-byte
            // packet with packet[2] = 7 passes because 7 + 3 = 10, while packet[2] = 8 is skipped.
            if (packet.Length > 3 && packet[2] + 3 <= packet.Length)
            {
                var deviceUid = UidHelper.BuildDeviceUid(DeviceType.AreaLinkConfig, _controllerData.Id, recordNo);
                var dbRecordedData = _dbContext.Devices.FirstOrDefault(item => item.DeviceUid == deviceUid && item.IsDeleted == false);

                if (dbRecordedData != null)
                {
                    var retrievedData = TcUtility.GetName(packet, 3, packet[2]);
                    bool isDifferent = IsNameDifferent(dbRecordedData.Name, retrievedData);
                    if (isDifferent)
                    {
                        dbRecordedData.Name = retrievedData;
                        _dbContext.Devices.Update(dbRecordedData);
                        _dbContext.SaveChanges();

                        // The event service's cached entry for this UID is cleared only after the
                        // new name has been saved.
                        await EventServiceClient.ClearDeviceCacheAsync(deviceUid);
                    }
                }
            }
        }
    }

    [ConfigAttribute(DeviceType.AreaGroupConfig)]
    class RetrieveAreaGroupConfig : RetrieveCommonConfig
    {
        public RetrieveAreaGroupConfig(ICommsConnection commsConnection) : base(commsConnection) 
        {
            _header = TecomProtocol.Header.AreaGroup;
        }

        /// <summary>
        /// The packet carries five 13-byte bitmaps, each holding one bit per area for 99 areas:
        /// assigned at offset 3, then arm, disarm, reset and timed at 16, 29, 42 and 55. Zero-based
        /// area n is bit n % 8 of byte n / 8. For example, n = 10 is bit 2 of byte 1, which is
        /// offset 4 in the assigned map, and it is reported as area 11.
        /// </summary>
        protected override string DecodePacket(byte[] packet)
        {
            var areaGroupData = new AreaGroupData();

            var armListIndex = 16;
            var disarmedListIndex = 29;
            var resetListIndex = 42;
            var timedListIndex = 55;
            var assignedListIndex = 3;

            areaGroupData.AssignedAreas = new List<AssignedArea>();
            for (int area = 0; area < 99; area++)
            {
                var i = area / 8;
                var j = area % 8;
                AssignedArea assignedArea = new();

                // Only areas whose assigned bit is set are added, so unassigned areas are absent
                // from the list rather than listed as false.
                if ((TcUtility.GetByte(packet, assignedListIndex + i) & (1 << j)) != 0)
                {
                    assignedArea.Area = area + 1; // Note area number starts from 0.
                    assignedArea.Arm = (TcUtility.GetByte(packet, armListIndex + i) & (1 << j)) != 0;
                    assignedArea.Disarm = (TcUtility.GetByte(packet, disarmedListIndex + i) & (1 << j)) != 0;
                    assignedArea.Reset = (TcUtility.GetByte(packet, resetListIndex + i) & (1 << j)) != 0;
                    assignedArea.Timed = (TcUtility.GetByte(packet, timedListIndex + i) & (1 << j)) != 0;
                    assignedArea.Assigned = true;

                    areaGroupData.AssignedAreas.Add(assignedArea);
                }
            }

            return JsonSerializer.Serialize(areaGroupData);
        }
    }

    [ConfigAttribute(DeviceType.AreaLinkConfig)]
    class RetrieveAreaLinkConfig : RetrieveCommonConfig
    {
        public RetrieveAreaLinkConfig(ICommsConnection commsConnection) : base(commsConnection) 
        {
            _header = TecomProtocol.Header.AreaLink;
        }

        /// <summary>
        /// The 16-bit value at offset 3 is read as a choice. A nonzero low byte is the linked area;
        /// otherwise the high byte is the area group. For example, 0x0500 gives AreaGroup 5 and
        /// leaves Area unset.
        /// </summary>
        protected override string DecodePacket(byte[] packet)
        {
            var areaLinkData = new AreaLinkData();

            var index = 3;
            var areaOrGroup = TcUtility.GetUInt16(packet, ref index);

            if ((areaOrGroup & 0xFF) > 0)
            {
                areaLinkData.Area = (byte)(areaOrGroup & 0xFF);
            }
            else
            {
                areaLinkData.AreaGroup = (byte)((areaOrGroup >> 8) & 0xFF);
            }

            return JsonSerializer.Serialize(areaLinkData);
        }
        /// <summary>
        /// The header passed in is ignored, so area-link names are always requested with the Area
        /// header.
        /// </summary>
        protected override async Task<ErrorCode> RetrieveEntityName(TecomProtocol.Header header)
        {
            return await base.RetrieveEntityName(TecomProtocol.Header.Area);
        }

        /// <summary>
        /// The name uses the same length-prefixed layout checked in RetrieveAreaConfig. It is
        /// written to both the area device and the area-link device that share this record number.
        /// </summary>
        protected async override Task UpdateEntityName(byte[] packet, int recordNo)
        {
            if (packet.Length > 3 && packet[2] + 3 <= packet.Length)
            {
                var retrievedName = TcUtility.GetName(packet, 3, packet[2]);
                await UpdateEntityName(DeviceType.AreaConfig, recordNo, retrievedName);
                await UpdateEntityName(DeviceType.AreaLinkConfig, recordNo, retrievedName);
            }
        }

        /// <summary>
        /// Only a non-deleted device row is changed, and only when IsNameDifferent reports a
        /// change; a missing row is skipped.
        /// </summary>
        private async Task UpdateEntityName(DeviceType devType, int recordNo, string name)
        {
            var deviceUid = UidHelper.BuildDeviceUid(devType, _controllerData.Id, recordNo);
            var dbRecordedData = _dbContext.Devices.FirstOrDefault(item => item.DeviceUid == deviceUid && item.IsDeleted == false);

            if (dbRecordedData != null)
            {
                bool isDifferent = IsNameDifferent(dbRecordedData.Name, name);
                if (isDifferent)
                {
                    dbRecordedData.Name = name;
                    _dbContext.Devices.Update(dbRecordedData);
                    _dbContext.SaveChanges();

                    await EventServiceClient.ClearDeviceCacheAsync(deviceUid);
                }
            }
        }
    }

    [ConfigAttribute(DeviceType.AutoAccessSecureConfig)]
    class RetrieveAutoAccessSecureConfig : RetrieveDiscoveryEntityName
    {
        public RetrieveAutoAccessSecureConfig(ICommsConnection commsConnection) : base(commsConnection) 
        {
            _header = TecomProtocol.Header.AutoAccessSecure;
        }

        /// <summary>
        /// The timezone is the byte at offset 3, and the alarm group number is the byte that
        /// follows it.
        /// </summary>
        protected override string DecodePacket(byte[] packet)
        {
            var autoAccessSecureData = new AutoAccessSecureData();
            var index = 3;

            autoAccessSecureData.Timezone = TcUtility.GetByte(packet, ref index);            
            var number = TcUtility.GetByte(packet, ref index);
            // A raw 255 is stored as 0, and every other value is shifted up by one. For example,
            // raw 0 becomes group 1, and raw 254 becomes 255.
            if (number == 255)
                number = 0;
            else
                number++;

            autoAccessSecureData.AlarmGroupNo = number;

            return JsonSerializer.Serialize(autoAccessSecureData);
        }
    }
}
