/*
 * Retrieves UltraSync notification records. BuildRetrievePayload builds each request,
 * GetCurrentRecord reads the record number from each reply, and DecodePacket turns the reply into
 * JSON with the email, user number and report filter. F10G controllers at version 200 or later use
 * a different header, drop one request byte, and place reply fields two bytes earlier.
 */
using System.Collections.Generic;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;
using System.Text.Json;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using Microsoft.Extensions.Configuration;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.UltraSyncNotification)]
    class RetrieveUltraSyncNotificationConfig : RetrieveCommonConfig
    {
        public RetrieveUltraSyncNotificationConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.V2UltraSyncNotificationDataReq;
        }
        protected override string DecodePacket(byte[] packet)
        {
            UltraSyncNotificationData usnData = new UltraSyncNotificationData();

            // Decoding starts at offset 6, or at 4 for F10G at version 200 or later. A length byte
            // comes first, then the email, then two 4-byte integers. For example, an email length
            // of 10 read at offset 6 puts the email at 7–16 and UserNo at 17.
            int ptr = 6;

            if (_controllerData.Model == PanelModel.F10G && _controllerData.VersionNumber >= 200)
            {
                ptr -= 2;
            }

            byte emailLen = TcUtility.GetByte(packet, ref ptr);

            usnData.Email = TcUtility.GetName(packet, ptr, emailLen);
            ptr += emailLen;

            usnData.UserNo = TcUtility.GetInt(packet, ptr);
            ptr += 4;

            usnData.ReportFilter = TcUtility.GetInt(packet, ptr);

            return JsonSerializer.Serialize(usnData);
        }

        protected override List<byte> BuildRetrievePayload(int start, int end)
        {
            List<byte> payload = new List<byte>();
            if (_controllerData.Model == PanelModel.F10G && _controllerData.VersionNumber >= 200)
            {
                // This branch overwrites _header for the rest of the object's life and omits the
                // 0x05 byte that the other branch adds after the header.
                _header = Header.V2RetrieveUltraSyncNotificationData;
                payload.Add((byte)_header);
            }
            else
            {
                payload.Add((byte)_header);
                payload.Add(0x05);
            }
            payload.Add(0x07);

            AddRecordNumber(payload, start);
            AddRecordNumber(payload, end);
            return payload;
        }

        protected override int GetCurrentRecord(byte[] packet)
        {
            // The record number is the byte at offset 5, or at offset 3 for F10G at version 200 or
            // later.
            int ptr = 5;
            if (_controllerData.Model == PanelModel.F10G && _controllerData.VersionNumber >= 200)
            {
                ptr -= 2;
            }
            return TcUtility.GetByte(packet, ref ptr);
        }
    }
}
