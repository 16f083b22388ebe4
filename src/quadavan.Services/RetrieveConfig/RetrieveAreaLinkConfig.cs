/*
 * Decodes an area link record, which points either to an area or to an area group, and keeps area
 * names in step. Names for area links are retrieved with the Area header. Each name found is
 * written to both the area and the area link device that share that record number.
 */
using System.Linq;
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.AreaLink)]
    class RetrieveAreaLinkConfig : RetrieveCommonConfig
    {
        public RetrieveAreaLinkConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.AreaLink;
        }

        protected override string DecodePacket(byte[] packet)
        {
            AreaLinkData data = new AreaLinkData();
            int recordPointer = 3;
            // One 16-bit value carries both choices: a non-zero low byte is the area number,
            // otherwise the high byte is the area group. For example, 0x0500 has low byte 0, so
            // AreaGroup becomes 5, and only one of the two fields is ever set.
            ushort record = TcUtility.GetUInt16(packet, ref recordPointer);
            if ((record & 0xFF) > 0)    // Area type is non zero
            {
                data.Area = (byte)(record & 0xFF);      // Get lower byte
            }
            else
            {
                data.AreaGroup = (byte)((record >> 8) & 0xFF);  // Discard lower byte
            }
            return JsonSerializer.Serialize(data);
        }

        /// <summary>
        /// The passed header is ignored, so area link names always come from the area name records.
        /// </summary>
        protected override async Task<ErrorCode> RetrieveEntityName(Header header)
        {
            return await base.RetrieveEntityName(Header.Area);
        }

        protected override async Task UpdateEntityName(byte[] packet, int recordNo)
        {
            // packet[2] is the name length and the name starts at offset 3; a name that would run
            // past the end of the packet is ignored.
            if(packet.Length > 3 && (packet[2] + 3) <= packet.Length)
            {
                string retrievedName = TcUtility.GetName(packet, 3, packet[2]);
                await UpdateEntityName(DeviceType.Area, recordNo, retrievedName);
                await UpdateEntityName(DeviceType.AreaLink, recordNo, retrievedName);
            }
        }

        /// <summary>
        /// Updates only a non-deleted device with that UID, and only when the name differs, then
        /// saves and clears that device's cache entry.
        /// </summary>
        private async Task UpdateEntityName(DeviceType devType, int recordNo, string name)
        {
			string uid = UidHelper.BuildDeviceUid(devType, _controllerData.Id, recordNo);
			var devData = _dbContext.Devices.FirstOrDefault(item => (item.DeviceUid == uid) && (item.IsDeleted == false));
			if (devData != null)
			{
				if (IsNameDifferent(devData.Name, name))
				{
					devData.Name = name;
					_dbContext.Devices.Update(devData);
					_dbContext.SaveChanges();
					await EventServiceClient.ClearDeviceCacheAsync(uid);
				}
			}
		}
    }
}
