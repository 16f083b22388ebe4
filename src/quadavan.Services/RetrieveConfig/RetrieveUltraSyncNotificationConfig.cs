/*
 * Fetches UltraSync notification records and decodes each into JSON with an email, user number and
 * report filter. Focus8 panels at version 200 or above use an extended read header without the
 * extra request byte. On those panels every response index is two lower.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.UltraSyncNotification)]
    internal class RetrieveUltraSyncNotificationConfig : RetrieveCommonConfig
    {
        public RetrieveUltraSyncNotificationConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.UltraSyncNotificationRead;
        }

        protected override List<byte> BuildRetrievePayload(int start, int end)
        {
            var packet = new List<byte>();
            // Once switched, `_header` stays on the extended value for the rest of this instance's
            // life.
            if (_controllerData.Model == PanelModel.Focus8 && _controllerData.VersionNumber >= 200)
                _header = GalbevexProtocol.Header.UltraSyncNotificationReadEX;

            packet.Add((byte)_header);
            if (_header != GalbevexProtocol.Header.UltraSyncNotificationReadEX)
                packet.Add(5);
            packet.Add(7);
            AddRecordNumber(packet, start);
            AddRecordNumber(packet, end);
            return packet;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var output = new UltraSyncNotificationData();
            // The email is length-prefixed: the byte at index 6 (4 for extended replies) gives its
            // length, and the text follows.
            int offset = 6;
            if (_controllerData.Model == PanelModel.Focus8 && _controllerData.VersionNumber >= 200)
                offset -= 2;

            byte emailLength = TcUtility.GetByte(packet, ref offset);
            output.Email = TcUtility.GetName(packet, offset, emailLength);
            offset += emailLength;

            // The user number takes four bytes after the email, and the report filter is read from
            // right after that.
            output.UserNo = TcUtility.GetInt(packet, offset);
            offset += 4;

            output.ReportFilter = TcUtility.GetInt(packet, offset);

            return JsonSerializer.Serialize(output);
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // The record number sits at index 5, or index 3 on the extended reply.
            int offset = 5;
            if (_controllerData.Model == PanelModel.Focus8 && _controllerData.VersionNumber >= 200)
                offset -= 2;
            return TcUtility.GetByte(packet, ref offset);
        }
    }
}
