/*
 * Decodes a door's hardware option record into NacDoorHardwareOptionsData and stores it in the
 * grouped door options object the caller supplies. The caller must set CombinedDoorOptions before
 * running the command, since the decode writes into it without a null check and returns the whole
 * object serialized, along with any parts other handlers have set.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig;

internal class RetrieveNacDoorLiftHardwareOptionsConfig : RetrieveNacDoorLiftOptionsConfig
{
    public RetrieveNacDoorLiftHardwareOptionsConfig(ICommsConnection commsConnection) :
        base(commsConnection)
    {
        _header = TecomProtocol.Header.Status;
        _subHeader = TecomProtocol.SubHeader.DoorHardwareOptions;
    }

    /// <summary>
    /// Layout from offset 4: a lock type byte, eight mapping entries, a local interlocks byte, then
    /// three more mapping entries. Each mapping entry is a bus address byte, a sub address byte and
    /// a 16-bit device number.
    /// </summary>
    protected override string DecodePacket(byte[] packet)
    {
        var nacDoorHardwareOptionsData = new NacDoorHardwareOptionsData();
        var offset = 4;
        nacDoorHardwareOptionsData.LockType = TcUtility.GetByte(packet, ref offset);
        // C# evaluates object initializer members in the order written, so the three reads take
        // bus address, then sub address, then device number; reordering these lines would change
        // which bytes land in which field.
        var data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.LockRelay1 = data;
        data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.LockRelay2 = data;
        data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.DoorInput1 = data;
        data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.DoorInput2 = data;
        data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.ForceRelay = data;
        data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.WarningRelay = data;
        data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.DOTLRelay = data;
        data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.EgressInput = data;
        // A single byte sits between the egress entry and the external interlock entries, so those
        // three entries start one byte after the egress entry ends.
        nacDoorHardwareOptionsData.LocalInterlocks = TcUtility.GetByte(packet, ref offset);
        data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.ExternalInterlockInput1 = data;
        data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.ExternalInterlockInput2 = data;
        data = new NacMappingData
        {
            BusAddress = TcUtility.GetByte(packet, ref offset),
            SubAddress = TcUtility.GetByte(packet, ref offset),
            DeviceNumber = TcUtility.GetUInt16(packet, ref offset)
        };
        nacDoorHardwareOptionsData.ExternalInterlockInput3 = data;
        // The ! only silences the nullable warning; CombinedDoorOptions must already be set, as
        // RetrieveNacDoorLiftConfig does for doors.
        CombinedDoorOptions!.HardwareOptionsData = nacDoorHardwareOptionsData;
        return JsonSerializer.Serialize(CombinedDoorOptions);
    }
}
