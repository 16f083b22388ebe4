/*
 * Decodes the hardware options section of a NAC door record into its section of the shared grouped
 * object, then serializes that whole object, so the JSON carries sections set by other handlers
 * too. After a lock type byte at offset 4, the packet is a fixed run of 4-byte mapping entries.
 * Each entry is a bus address byte, a sub-address byte and a 16-bit device number. One local
 * interlocks byte sits between the egress input and the external interlocks.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacDoorLiftHardwareOptionsConfig : RetrieveNacDoorLiftOptionsConfig
    {
        public RetrieveNacDoorLiftHardwareOptionsConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = TecomProtocol.Header.NAC_DOOR_LIFT_CONFIG;
            _subHeader = TecomProtocol.SubHeader.NAC_DOOR_LIFT_CONFIG_HARDWARE_OPTIONS;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var hwOptions = new NacDoorHardwareOptionsData();
            int offset = 4;

            hwOptions.LockType = TcUtility.GetByte(packet, ref offset);

            // Object initializer members are assigned in written order, so BusAddress, SubAddress
            // and DeviceNumber take bytes 5, 6 and 7-8. Reordering them would swap which bytes
            // each field gets.
            var relay = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.LockRelay1 = relay;

            relay = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.LockRelay2 = relay;

            var input = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.DoorInput1 = input;

            input = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.DoorInput2 = input;

            // The force, warning and DOTL relays sit at bytes 21, 25 and 29, after the two lock
            // relays and two door inputs at 5, 9, 13 and 17.
            relay = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.ForceRelay = relay;

            relay = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.WarningRelay = relay;

            relay = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.DOTLRelay = relay;

            input = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.EgressInput = input;

            // This single byte is at 37, after the egress input at 33. The external interlock
            // entries therefore start at 38, 42 and 46, and the section ends before byte 50.
            hwOptions.LocalInterlocks = TcUtility.GetByte(packet, ref offset);

            input = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.ExternalInterlockInput1 = input;

            input = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.ExternalInterlockInput2 = input;

            input = new NacMappingData { BusAddress = TcUtility.GetByte(packet, ref offset), SubAddress = TcUtility.GetByte(packet, ref offset), DeviceNumber = TcUtility.GetUInt16(packet, ref offset) };
            hwOptions.ExternalInterlockInput3 = input;

            // CombinedDoorOptions is set by the caller before the run; this line adds the hardware
            // section to that shared object.
            CombinedDoorOptions.HardwareOptionsData = hwOptions;
            return JsonSerializer.Serialize(CombinedDoorOptions);
        }
    }
}
