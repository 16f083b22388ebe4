/*
 * Turns unknown-card COS packets into a dotted card string stored in OtherInfo.
 * DoorCardNotInIUMCos reads the device number at byte 18. It builds the card from fixed bytes 12
 * to 17 plus six bits taken from bytes 7 to 10. DoorCardNotInIUMExtendedCos reads a
 * variable-length card starting at byte 15, sized from the length byte at 6 and the bit-count byte
 * at 14. Both override GetDeviceUid so that a controlled door or lift is reported through a
 * card-reader uid built from _readerNo.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    [Event(CosType.CardNotInDatabase, EventCode.UnknownCard)]
    internal class DoorCardNotInIUMCos : DoorCos
    {
        /// <summary>
        /// Nothing in this class changes _readerNo, so reader uids built here use reader 1.
        /// </summary>
        private int _readerNo = 1;

        public DoorCardNotInIUMCos(EventCode eventCode) : base(eventCode)
        {
        }

        /// <summary>
        /// Depends on _deviceType, which SetDoorType sets during ParseCosInfo.
        /// </summary>
        protected override string GetDeviceUid(int controllerId, int deviceNo)
        {
            if (_deviceType == DeviceType.ControlledDoor || _deviceType == DeviceType.Lift)
            {
                return UidHelper.BuildDeviceUid(DeviceType.CardReader, controllerId, deviceNo, _readerNo);
            }

            return base.GetDeviceUid(controllerId, deviceNo);
        }

        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            // In this packet layout the door number sits at byte 18.
            int deviceNo = cosPacket.GetByte(18);
            SetDoorType(controllerId, deviceNo);

            ParseCosInfo(controllerId, deviceNo, cosPacket);
            AddCardInfo(cosPacket);

            return _eventCosInfo;
        }

        private void AddCardInfo(byte[] cosPacket)
        {
 			// The string writes bytes 17 down to 14 first, then byte 13 and byte 12.
 			byte card4 = cosPacket.GetByte(17);
			byte card3 = cosPacket.GetByte(16); 
			byte card2 = cosPacket.GetByte(15);
			byte card1 = cosPacket.GetByte(14);
			byte sequence = cosPacket.GetByte(13);
			byte format = cosPacket.GetByte(12);
            // Bytes 7 to 10 are packed little-endian into an int. For example, 0x00, 0x7E, 0x00,
            // 0x00 gives 0x7E00, and shifting right by 9 leaves 0x3F, so the result is always 0 to
            // 63.
            var cardNumberBytes = cosPacket.Skip(7).Take(4).ToArray();
            var unknownBits = ExtractUnknownCardBits(cardNumberBytes);
            string cardNo = $"{unknownBits}.{card4}.{card3}.{card2}.{card1}.{sequence}.{format}";
            _eventCosInfo.EventInfoData.OtherInfo = cardNo;
        }

        private int ExtractUnknownCardBits(byte[] cosData)
        {
            int bits = 0;
            // If the packet ends before byte 11, Take yields fewer than four bytes, bits stays 0
            // and the result is 0.
            if (cosData.Length >= 4)
            {
                bits = cosData[0] + (cosData[1] << 8) + (cosData[2] << 16) + (cosData[3] << 24);
            }

            // Keeps only bits 9 through 14.
            return (bits >> 9) & 0x3F;
        }
    }

    [Event(CosType.CardNotInDatabaseWithExtendedDetails, EventCode.UnknownCardEx)]
    internal class DoorCardNotInIUMExtendedCos : DoorCos
    {
        /// <summary>
        /// Overwritten from the low nibble of byte 13 on every ParseCosInfo call.
        /// </summary>
        private int _readerNo = 1;

        public DoorCardNotInIUMExtendedCos(EventCode eventCode) : base(eventCode)
        {
        }

        protected override string GetDeviceUid(int controllerId, int deviceNo)
        {
            if (_deviceType == DeviceType.ControlledDoor || _deviceType == DeviceType.Lift)
            {
                return UidHelper.BuildDeviceUid(DeviceType.CardReader, controllerId, deviceNo, _readerNo);
            }

            return base.GetDeviceUid(controllerId, deviceNo);
        }

        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            // The low four bits give reader 0 to 15; for example, 0x21 gives reader 1. It is set
            // first so that any GetDeviceUid call during this parse uses this packet's reader.
            _readerNo = cosPacket.GetByte(13) & 0x0F;
            int deviceNo = cosPacket.GetByte(12);
            SetDoorType(controllerId, deviceNo);

            ParseCosInfo(controllerId, deviceNo, cosPacket);
            AddReaderInfo(controllerId, deviceNo, cosPacket);
            AddCardInfo(cosPacket);

            // For doors and lifts the event's device is the reader, so the door name is put in
            // front of the card text.
            if (_deviceType == DeviceType.ControlledDoor || _deviceType == DeviceType.Lift)
            {
                string doorName = GetDoorName(controllerId, deviceNo);
                string cardInfo = _eventCosInfo.EventInfoData.OtherInfo;
                _eventCosInfo.EventInfoData.OtherInfo = doorName + " " +cardInfo;
            }

            return _eventCosInfo;
        }

        private string GetDoorName(int controllerId, int address)
        {
            // Calls base.GetDeviceUid explicitly to get the door's own uid and bypass this class's
            // reader override.
            string readerUid = base.GetDeviceUid(controllerId, address);
            CachedInfo readerInfo = CachedManager.Instance.GetDeviceInfo(readerUid);
            string readerName = readerInfo.Name;
            Regex unnamedReader = new Regex(@"\d+\.\d+\.\d+(\.\d+)*");
            if (!string.IsNullOrEmpty(readerInfo.Name) && unnamedReader.IsMatch(readerInfo.Name))
            {
                readerName = $"{_deviceType} {address}";
            }
            return readerName;
        }

        private void AddCardInfo(byte[] cosPacket)
        {
            // Byte 14 is a bit count that is rounded up to bytes; for example, 26 gives 3 + 1 = 4.
            // The length is then raised to at least 6, and raised again if the length byte at 6
            // minus 8 is larger.
            int sequence = cosPacket.GetByte(14);
            int cardNumberLength = (sequence / 8) + (sequence % 8 != 0 ? 1 : 0);
            if (cardNumberLength < 6) cardNumberLength = 6;     //minimum
            int packetCardLength = cosPacket.GetByte(6) - 8;
            if (packetCardLength > cardNumberLength) cardNumberLength = packetCardLength;
            byte[] cardNumber = new byte[cardNumberLength];

            // Copies at most packetCardLength bytes and stops at the end of the packet. Slots that
            // are not filled stay 0, and a zero or negative packetCardLength copies nothing.
            for (int dataPosition = 15; dataPosition < 15 + packetCardLength && dataPosition < cosPacket.Length; dataPosition++)
            {
                cardNumber[dataPosition - 15] = cosPacket.GetByte(dataPosition);
            }
            // Reversing the whole buffer puts the last received byte first and moves the zero
            // padding to the front. For example, bit count 26, length byte 12 and data 1,2,3,4
            // give "26.0.0.4.3.2.1".
            Array.Reverse(cardNumber, 0, cardNumberLength);

            string cardNo = $"{sequence}.{string.Join(".", cardNumber)}"; 
            _eventCosInfo.EventInfoData.OtherInfo = cardNo;
        }
    }
}
