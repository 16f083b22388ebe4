/*
 * Decodes the extended card-not-in-IUM door packet into event info, adds reader details and a card
 * string, then looks up the cardholder from that string. AddCardInfo must run before
 * CheckAndAddCardholderInfo because OtherInfo is what that call receives.
 */
using System;
using System.Linq;
using System.Text.Json;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using System.Threading.Tasks;


namespace quadavan.Services.CosEvents;

[Event(CosType.DOOR_CARD_NOT_IN_IUM_EXTENDED_COS, EventCode.DoorCardNotInIum)]
internal class DoorCardNotInIUMExtendedCos : DoorCardNotInIUMCos
{
	int _readerNo = 1;
	public DoorCardNotInIUMExtendedCos(EventCode eventCode)
	: base(eventCode)
	{ }

	public override async Task<EventCosInfo> ParseCosInfoAsync(int controllerId, byte[] cosPacket)
	{
		_readerNo = cosPacket.GetByte(13) & 0x0f;
		int deviceNo = cosPacket.GetByte(12);

		SetDoorType(controllerId, deviceNo);
		ParseCosInfo(controllerId, deviceNo, cosPacket);
		AddReaderInfo(controllerId, deviceNo, cosPacket);
		AddCardInfo(cosPacket);
		await CheckAndAddCardholderInfo(_eventCosInfo.EventInfoData.OtherInfo!);

		return _eventCosInfo;
	}

	private void AddCardInfo(byte[] cosPacket)
	{
		int bits = cosPacket.GetByte(14);
		// The card length is the bit count rounded up to bytes, at least 6, and widened to byte 6
		// minus 8. For example, 26 bits gives 4, which is raised to 6; byte 6 = 16 then gives 8
		// bytes copied from offsets 15–22. These are reversed and joined as decimals after the bit
		// count.
		int length = (bits / 8) + (bits % 8 != 0 ? 1 : 0);

		if (length < 6)
		{
			length = 6;
		}

		int length2 = cosPacket.GetByte(6) - 8;
		if (length2 > length)
		{
			length = length2;
		}

		var card = new byte[length];
		for (int i = 15; i < 15 + length2; i++)
		{
			card[i - 15] = cosPacket.GetByte(i, 0);
		}

		Array.Reverse(card, 0, length);

		
		string cardInfoString = $"{bits}." + String.Join(".", card);
		_eventCosInfo.EventInfoData.OtherInfo = cardInfoString;
	}
}
