/*
 * Retrieves bus records in ranges through the loop in RetrieveCommonConfig. The constructor
 * selects the MRAM record header and BuildRetrievePayload shapes each range request. DecodePacket
 * turns a reply into JSON bus settings, and GetCurrentRecord reports which record a reply holds.
 */
using System.Collections.Generic;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Bus)]
    class RetrieveBusConfig : RetrieveCommonConfig
    {
        public RetrieveBusConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.GetMramRecord;
        }

        protected override List<byte> BuildRetrievePayload(int start, int end)
        {
            List<byte> payload = new List<byte>();
            payload.Add((byte)_header);
            // Unlike the base payload, a fixed byte 19 sits between the header and the start and
            // end record numbers.
            payload.Add(19);
            AddRecordNumber(payload, start);
            AddRecordNumber(payload, end);

            return payload;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var bus = new BusConfigData();
            int offset = 3;
            bus.BusId = TcUtility.GetByte(packet, ref offset);
            bus.ProtocolId = TcUtility.GetByte(packet, ref offset);
            bus.BaudRate = TcUtility.GetByte(packet, ref offset);
            // GetName takes offset by value, hence the manual advance below. The 16 key bytes pass
            // through CryptoPrivate.Encrypt, so the JSON holds the Encrypt result rather than the
            // bytes as read.
            bus.EncryptionKey = CryptoPrivate.Encrypt(TcUtility.GetName(packet, offset, 16));
            offset += 16;

            return JsonSerializer.Serialize<BusConfigData>(bus);
        }

        /// <summary>
        /// Reads the same byte as BusId, so the bus ID serves as the record number.
        /// </summary>
        protected override int GetCurrentRecord(byte[] packet)
        {
            int offset = 3;
            return TcUtility.GetByte(packet, ref offset);
        }
    }
}
