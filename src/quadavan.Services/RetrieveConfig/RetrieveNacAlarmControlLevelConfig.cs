/*
 * Decodes an alarm control level response. It reads a 30-byte name, a timezone, two 24-bit flag
 * fields and a list of area number and flag pairs, and returns the decoded fields as JSON.
 */
using System.Text.Json;
using Abp.Domain.Repositories;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacAlarmControlLevelConfig : RetrieveSubHeaderDeviceConfig
{
    public RetrieveNacAlarmControlLevelConfig(ICommsConnection commsConnection) : base(commsConnection, true)
    {
        _header = GalbevexProtocol.Header.CONFIGURATION;
        _subHeader = GalbevexProtocol.SubHeader.ALARMCONTROL_DATA;
    }

    protected override string GetDeviceName(byte[] packet)
    {
        // The name fills bytes 4 to 33, so DecodePacket starts at index 34.
        return TcUtility.GetName(packet, 4, 30);
	}

	protected override string DecodePacket(byte[] packet)
	{
        var alarmControlLevelData = new NacAlarmControlLevelData();
        int index = 34;
        alarmControlLevelData.Timezone = TcUtility.GetUInt16(packet, ref index);
		// This overload does not move the cursor. Four bytes are read, and the top byte is masked
		// off so only three belong to Flags; the index is then advanced by hand.
		alarmControlLevelData.Flags = (int)(TcUtility.GetUInt32(packet, index) & 0x00FFFFFF);
        index += 3;
		alarmControlLevelData.MenuFlags = (int)(TcUtility.GetUInt32(packet, index) & 0x00FFFFFF);
        // The cursor moves four bytes here, one more than after Flags.
        index += 4;
        int areaCount = TcUtility.GetByte(packet, ref index);
		if(areaCount > 0)
		{
            alarmControlLevelData.AreaControlList = new List<AreaControl>();
			// Areas are read in pairs, so a count of 6 gives three AreaControl entries. A count of
			// 0 leaves AreaControlList uncreated.
			for(int count=0; count < areaCount/2; count++)
			{
				AreaControl areaControl = new AreaControl()
				{
					AreaNumber = TcUtility.GetByte(packet, ref index),
					Flags = TcUtility.GetByte(packet, ref index)
				};
				alarmControlLevelData.AreaControlList.Add(areaControl);
			}
		}

		return JsonSerializer.Serialize(alarmControlLevelData);
	}
}
