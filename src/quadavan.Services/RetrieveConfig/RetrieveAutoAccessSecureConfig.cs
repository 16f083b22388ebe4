/*
 * Decodes an auto access secure record into its timezone and alarm group number, serialized as
 * JSON.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
	[Config(DeviceType.AutoAccessSecure)]
	class RetrieveAutoAccessSecureConfig : RetrieveDiscoveryEntityName
	{
		public RetrieveAutoAccessSecureConfig(ICommsConnection commsConnection) : base(commsConnection)
		{
			_header = Header.AAS;
		}

		protected override string DecodePacket(byte[] packet)
		{
			AutoAccessSecureData data = new AutoAccessSecureData();
			int recordPointer = 3;
			data.Timezone = TcUtility.GetByte(packet, ref recordPointer, 0);
			byte alarmKeypadNo = TcUtility.GetByte(packet, ref recordPointer, 0);
			// 0xFF maps to 0 and any other value is shifted up by one, so a raw 0 becomes alarm
			// group 1.
			if (alarmKeypadNo == 0xFF)
			{
				alarmKeypadNo = 0;
			}
			else
			{
				alarmKeypadNo++;
			}
			data.AlarmGroupNo = alarmKeypadNo;
			return JsonSerializer.Serialize(data);
		}
	}
}
