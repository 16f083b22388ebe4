/*
 * Decodes an area configuration record into AreaData, serialized as JSON, and keeps stored names
 * in line with the panel. For NetAXs123 panels the retrieved area name is also written to the area
 * link device with the same record number, after the base name update has run.
 */
using System.Linq;
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
	[Config(DeviceType.Area)]
	class RetrieveAreaConfig : RetrieveCommonConfig
	{
		public RetrieveAreaConfig(ICommsConnection commsConnection) : base(commsConnection)
		{
			_header = Header.Area;
		}

		protected override string DecodePacket(byte[] packet)
		{
			AreaData data = new AreaData();
			// Fields start at offset 5 and are read in packet order through the shared pointer: 16
			// single bytes, a 16-bit account code, then two more bytes. Reordering these lines
			// changes which bytes each field receives.
			int recordPointer = 5;
			data.ExitTime = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.EntryTime = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_Access = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_Unsealed = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_Isolate = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_SecureAlarm = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_AccessAlarm = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_LocalAlarm = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_Exit = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_Entry = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_Warning = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_Camera = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_PreAlarm = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.OutTZ = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.AccessTime = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.E_Siren = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.AccountCode = TcUtility.GetUInt16(packet, ref recordPointer);
			data.PerimeterArea = TcUtility.GetByte(packet, ref recordPointer, 0);
			data.PreferredCamera = TcUtility.GetByte(packet, ref recordPointer, 0);
			return JsonSerializer.Serialize(data);
		}

		protected async override Task UpdateEntityName(byte[] packet, int recordNo)
		{
			await base.UpdateEntityName(packet, recordNo);
			// Only NetAXs123 panels copy the area name to the area link.
			if(_controllerData.Model == PanelModel.NetAXs123)
			{
				await UpdateAreaLinkName(packet, recordNo);
			}
		}

        private async Task UpdateAreaLinkName(byte[] packet, int recordNo)
        {
			// packet[2] is the name length and the name starts at offset 3, so the check makes
			// sure the whole name fits. For example, a packet of length 10 with packet[2] = 7
			// passes because 7 + 3 ≤ 10.
			if (packet.Length > 3 && (packet[2] + 3) <= packet.Length)
			{
				string uid = UidHelper.BuildDeviceUid(DeviceType.AreaLink, _controllerData.Id, recordNo);
				// Only a non-deleted device with the area link UID is updated; if none exists,
				// nothing is written.
				var area = _dbContext.Devices.FirstOrDefault(item => (item.DeviceUid == uid) && (item.IsDeleted == false));
				if (area != null)
				{
					string retrievedName = TcUtility.GetName(packet, 3, packet[2]);
					// The write, save and device cache clear happen only when the name differs, so
					// an unchanged name causes no database write.
					if (IsNameDifferent(area.Name, retrievedName))
					{
						area.Name = retrievedName;
						_dbContext.Devices.Update(area);
						_dbContext.SaveChanges();
						await EventServiceClient.ClearDeviceCacheAsync(uid);
					}
				}
			}
		}
    }
}
