/*
 * Decodes standard lift records (StandardDevice header, Lift subheader) into JSON, reading fields
 * in sequence from index 4. While reading the ten floor relay numbers, it creates a floor record
 * for each floor whose relay is non-zero. StoreRecord reads the enabled byte at index 5 before
 * calling the base, so _deviceEnabled is set when the record is stored.
 */
using System.Text.Json;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.Entities;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.StandardLiftConfig)]
class RetrieveStandardLiftConfig : RetrieveSubHeaderDeviceConfig
{
    public RetrieveStandardLiftConfig(ICommsConnection commsConnection) : base(commsConnection, true)
    {
        _header = Header.StandardDevice;
        _subHeader = SubHeader.Lift;
    }

    protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
    {
        return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, recordNo);
    }

    protected override string DecodePacket(byte[] packet)
    {
        StandardLiftData standardLiftData = new();
        int i = 4; //start from 5th byte (index 4) as first 4 bytes are header
        standardLiftData.RemoteRas = TcUtility.GetByte(packet, ref i);
        _deviceEnabled = TcUtility.GetByte(packet, ref i) > 0;
        standardLiftData.LocalAccessTime = TcUtility.GetUInt16(packet, ref i);
        standardLiftData.RemoteAccessTime = TcUtility.GetUInt16(packet, ref i);
        standardLiftData.OverrideFloorGroup = TcUtility.GetByte(packet, ref i);
        standardLiftData.SecurityFloorGroup = TcUtility.GetByte(packet, ref i);
        standardLiftData.SecurityEventFlag = TcUtility.GetByte(packet, ref i);
        standardLiftData.FloorRelays = [];
        // Ten UInt16 relay numbers follow, one per floor. Floors are numbered 1 to 10 through f +
        // 1. A relay of 0 still takes a list slot but creates no floor record.
        for (int f = 0; f < 10; f++)
        {
            var relayNo = TcUtility.GetUInt16(packet, ref i);
            standardLiftData.FloorRelays.Add(relayNo);
            if(relayNo > 0)
            {
                //Add floor config record
                int recNo = GetCurrentRecord(packet);
                CheckAndCreateFloorsRecord(f + 1, recNo);
            }
        }
        standardLiftData.LocalReaderLocation = TcUtility.GetByte(packet, ref i);
        standardLiftData.RemoteReaderLocation = TcUtility.GetByte(packet, ref i);
        return JsonSerializer.Serialize(standardLiftData);
    }

    protected override Task StoreRecord(byte[] packet, int recordNo)
    {
        // The enabled flag is at index 5, not 4, because the RemoteRas byte comes first, matching
        // the read order in DecodePacket.
        int i = 5; //enabled flag is the 6th byte (index 5)
        _deviceEnabled = TcUtility.GetByte(packet, i) > 0;
        return base.StoreRecord(packet, recordNo);
    }
}
