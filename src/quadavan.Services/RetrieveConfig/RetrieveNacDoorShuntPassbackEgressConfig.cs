/*
 * Decodes the shunt, antipassback and egress section of a door's options. It stores that section
 * in the CombinedDoorOptions object it inherits from RetrieveNacDoorLiftOptionsConfig. It then
 * returns the whole combined object as JSON, so the output also carries whatever other sections
 * that object already holds.
 */
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacDoorShuntPassbackEgressConfig : RetrieveNacDoorLiftOptionsConfig
    {
        public RetrieveNacDoorShuntPassbackEgressConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.SecurityConfiguration;
            _subHeader = GalbevexProtocol.SubHeader.SecurityShuntPassbackEgress;
        }

        protected override string DecodePacket(byte[] packet)
        {
            NacDoorShuntPassbackEgressData data = new NacDoorShuntPassbackEgressData();

            // Fields start at offset 4. The 2-byte fields are shunt, extended shunt, warning and
            // antipassback times and the egress timezone. The last byte read is at offset 21.
            int startIndex = 4;
            data.ShuntType = TcUtility.GetByte(packet, ref startIndex);
            data.ShuntTime = TcUtility.GetUInt16(packet, ref startIndex);
            data.ExtendedShuntTime = TcUtility.GetUInt16(packet, ref startIndex);
            data.WarningTime = TcUtility.GetUInt16(packet, ref startIndex);
            data.ShuntOptions = TcUtility.GetByte(packet, ref startIndex);
            data.Antipassback = TcUtility.GetByte(packet, ref startIndex);

            byte inRegion = TcUtility.GetByte(packet, ref startIndex);
            // A region byte of 255 means none and is stored as null. Any other value is stored as
            // read.
            data.NacInRegion = (inRegion == 255) ? null : inRegion;
            byte outRegion = TcUtility.GetByte(packet, ref startIndex);
            data.NacOutRegion = (outRegion == 255) ? null : outRegion;
            data.AntipassbackTime = TcUtility.GetUInt16(packet, ref startIndex);

            data.EgressTimezone = TcUtility.GetUInt16(packet, ref startIndex);
            data.EgressType = TcUtility.GetByte(packet, ref startIndex);
            data.EgressOptions = TcUtility.GetByte(packet, ref startIndex);
            data.AntipassbackOptions = TcUtility.GetByte(packet, ref startIndex);

            // Only this section of the shared object is replaced, and other sections are left as
            // they are.
            CombinedDoorOptions.ShuntPassbackEgressData = data;

            return JsonSerializer.Serialize(CombinedDoorOptions);
        }
    }
}
