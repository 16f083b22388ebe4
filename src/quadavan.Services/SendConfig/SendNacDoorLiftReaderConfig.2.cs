/*
 * Encodes one door-lift reader's settings into a NAC packet payload using the ReaderOptions
 * sub-header, both of which the constructor fixes.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Enums;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.NacDoorLiftReader)]
class SendNacDoorLiftReaderConfig : SendSubHeaderDeviceConfig
{
    public SendNacDoorLiftReaderConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = TecomProtocol.Header.NAC;
        _subHeader = TecomProtocol.SubHeader.ReaderOptions;
    }

    /// <summary>
    /// Returns null when the JSON is the literal null. The payload holds the sub-header, the
    /// door-lift index, the reader number from the uid, the reader's bus, sub address and UInt16
    /// device number, and the options. Every LcdRasLeds byte follows with no count before it, so
    /// the offset of the later fields depends on that list's length. The name is last, with length
    /// argument 30.
    /// </summary>
    protected override List<byte>? GetRepeatConfigPayload(string configData)
    {
        NacDoorLiftReaderData? data = System.Text.Json.JsonSerializer.Deserialize<NacDoorLiftReaderData>(configData);
        if (data != null)
        {
            List<byte> payload = new List<byte>() { (byte)_subHeader };
            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid); // reader addr
            int doorLiftIndex = GetDoorLiftIndex();
            payload.Add((byte)doorLiftIndex);
            payload.Add((byte)deviceNumber);
            
            payload.Add(data.Bus); 
            payload.Add(data.SubAddress);
            TcUtility.AddUInt16(payload, data.DeviceNumber);
            
            payload.Add(data.ReaderOptions);
            foreach (var val in data.LcdRasLeds) payload.Add(val);
            
            payload.Add(data.WiegandLedOptions);
            payload.Add(data.CardFormat);
            
            TcUtility.AddString(payload, GetDeviceName(), 30);
                
            return payload;
        } else return null;    
    }
}
