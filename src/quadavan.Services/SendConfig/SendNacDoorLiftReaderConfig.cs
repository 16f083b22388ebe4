/*
 * Builds the reader-options payload for one reader of a NAC door or lift. The header and
 * sub-header are fixed in the constructor, and GetRepeatConfigPayload turns one reader's JSON into
 * the bytes used in a repeat send, returning null when the JSON deserializes to null.
 */
using System.Text.Json;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.NacDoorLiftReader)]
internal class SendNacDoorLiftReaderConfig : SendSubHeaderDeviceConfig
{
    public SendNacDoorLiftReaderConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = Header.MultiSubCmd;
        _subHeader = SubHeader.ReaderOptions;
    }

    protected override List<byte>? GetRepeatConfigPayload(string configData)
    {
        var data = JsonSerializer.Deserialize<NacDoorLiftReaderData>(configData);
        if (data != null)
        {
            var payload = new List<byte> { (byte)_subHeader };

            int readerNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            // The door byte comes from GetDoorLiftIndex, while the reader number is the UID's own
            // device number.
            int tcDoorLiftNo = GetDoorLiftIndex();
            payload.Add((byte)tcDoorLiftNo);
            payload.Add((byte)readerNo);
            payload.Add(data.Bus);
            payload.Add(data.SubAddress);
            payload.AddUInt16(data.DeviceNumber);
            payload.Add(data.ReaderOptions);
            // The LED count is not written, so the packet length depends on how many entries the
            // JSON holds.
            foreach (var light in data.LcdRasLeds)
            {
                payload.Add(light);
            }
            payload.Add(data.WiegandLedOptions);
            payload.Add(data.CardFormat);
            payload.AddString(GetDeviceName(), 30);

            return payload;
        }
        return null;
    }
}
