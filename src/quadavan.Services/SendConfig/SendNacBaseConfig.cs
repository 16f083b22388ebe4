/*
 * Builds NAC download-complete and record-delete commands and sends them under the NAC header.
 * Both start with the sub-header byte and a zero field whose width comes from GetNacRecordSize.
 * That width is 1 by default and is overridden by subclasses for each record type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig;
class SendNacBaseConfig : SendBaseConfig
{
    public SendNacBaseConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }

    protected async Task<ErrorCode> SendNacDownloadComplete(GalbevexProtocol.SubHeader completeType)
    {
        List<byte> packet = new() { (byte)completeType };
        for(int i = 0; i< GetNacRecordSize(); i++)
        {
            packet.Add((byte)0x00);
        }
        // A trailing 0x02 follows the zero field; with a record size of 2 the packet is the
        // sub-header, 0, 0, 0x02.
        packet.Add(0x02);

        return await SendPayload(GalbevexProtocol.Header.Nac, packet);
    }


    protected virtual int GetNacRecordSize() { return 1; }
    protected async Task<ErrorCode> SendNacDeleteCommand(GalbevexProtocol.SubHeader completeType, int recordNo)
    {
        List<byte> packet = new() { (byte)completeType };
        for (int i = 0; i < GetNacRecordSize(); i++)
        {
            packet.Add((byte)0x00);
        }
        // Record 0 is sent as a lone 0x01. Any other record is sent as 0x03 followed by the record
        // number over GetNacRecordSize bytes, lowest first, so size 1 with record 5 gives 0x03,
        // 0x05.
        if (recordNo == 0)
        {
            packet.Add(0x01);
        }
        else
        {
            packet.Add(0x03);
            packet.Add((byte)recordNo);
            for (int i = 1; i < GetNacRecordSize(); i++)
            {
                // Each further byte shifts the record number by one more Bits.Byte step and keeps
                // the low byte.
                int currentValue = recordNo >> (i * GalbevexProtocol.Bits.Byte);
                packet.Add((byte)currentValue);
            }
        }

        return await SendPayload(GalbevexProtocol.Header.Nac, packet);
    }
}
