/*
 * Retrieves bus node configuration records and serialises each reply to JSON. Each request puts a
 * ConfigFromPanel sub-header between the header and the record range. The reply's byte at offset 3
 * is read both as the bus id and as the paging position.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute(DeviceType.BusConfig)]
    class RetrieveBusConfig : RetrieveCommonConfig
    {
        public RetrieveBusConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RetrieveBusNode;
        }
        protected override List<byte> BuildRetrievePayload(int start, int end)
        {
            var buffer = new List<byte>();
            buffer.Add((byte)_header);
            buffer.Add((byte)GalbevexProtocol.SubHeaderBusConfig.ConfigFromPanel);
            AddRecordNumber(buffer, start);
            AddRecordNumber(buffer, end);
            return buffer;
        }

        public static BusConfigData DecodeBusConfigData(byte[] packet)
        {
            var busConfigData = new BusConfigData();
            // Fields start at offset 3, which is the same byte GetCurrentRecord reads, so BusId
            // also serves as the record number that drives paging.
            var iValue = 3;
#pragma warning disable CS0618 // Type or member is obsolete
            busConfigData.BusId = packet.GetByte(ref iValue);
            busConfigData.ProtocolId = packet.GetByte(ref iValue);
            busConfigData.BaudRate = packet.GetByte(ref iValue);
            // The 16 name bytes after the three single-byte fields are stored in EncryptionKey
            // only after passing through CryptoPrivate.Encrypt, so the raw panel bytes are never
            // kept.
            busConfigData.EncryptionKey = CryptoPrivate.Encrypt(packet.GetName(iValue, 16));
#pragma warning restore CS0618
            return busConfigData;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var busConfigData = DecodeBusConfigData(packet);
            return JsonSerializer.Serialize(busConfigData);
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            var iValue = 3;
#pragma warning disable CS0618 // Type or member is obsolete
            // ExecuteCommandAsync starts its next request at this value plus one.
            return packet.GetByte(ref iValue);
#pragma warning restore CS0618
        }
    }
}
