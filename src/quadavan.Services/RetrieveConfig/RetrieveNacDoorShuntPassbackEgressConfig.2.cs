/*
 * Decodes one shunt, anti-passback and egress reply into a NacDoorShuntPassbackEgressData and
 * attaches it to the CombinedDoorOptions that the caller set on the base class. It then returns
 * the whole grouped options as JSON. The request itself comes from the header and sub-header set
 * in the constructor.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;


namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Adds shunt, anti-passback and egress settings to the door options shared with the other door
    /// option readers.
    /// </summary>
    internal class RetrieveNacDoorShuntPassbackEgressConfig : RetrieveNacDoorLiftOptionsConfig
    {
        public RetrieveNacDoorShuntPassbackEgressConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.NAC_LIFT_SEQUENTIAL;
            _subHeader = GalbevexProtocol.SubHeader.LIFT_UPDATE_SHUNT_EGRESS_CFG;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Decode the packet
            NacDoorShuntPassbackEgressData data = new NacDoorShuntPassbackEgressData();

            // Fields are read in sequence from byte 4. Each call advances index past the field it
            // reads, so the order of these reads must match the reply layout.
            int index = 4;
            //DOOR 1 SHUNT OPTIONS CONFIG
            data.ShuntType = TcUtility.GetByte(packet, ref index, 0x00);

            data.ShuntTime = TcUtility.GetUInt16(packet, ref index);
            data.ExtendedShuntTime = TcUtility.GetUInt16(packet, ref index);
            data.WarningTime = TcUtility.GetUInt16(packet, ref index);
            data.ShuntOptions = TcUtility.GetByte(packet, ref index, 0x00);
            data.Antipassback = TcUtility.GetByte(packet, ref index, 0x00);
            // 255 in a region byte means no region and is stored as null.
            byte nacInRegion = TcUtility.GetByte(packet, ref index, 0x00);
            data.NacInRegion = nacInRegion != 255 ? nacInRegion : null;
            byte nacOutRegion = TcUtility.GetByte(packet, ref index, 0x00);
            data.NacOutRegion = nacOutRegion != 255 ? nacOutRegion : null;
            data.AntipassbackTime = TcUtility.GetUInt16(packet, ref index);

            //DOOR 1 EGRESS OPT CONFIG
            data.EgressTimezone = TcUtility.GetUInt16(packet, ref index);
            data.EgressType = TcUtility.GetByte(packet, ref index, 0x00);
            data.EgressOptions = TcUtility.GetByte(packet, ref index, 0x00);
            data.AntipassbackOptions = TcUtility.GetByte(packet, ref index, 0x00);

            //Grouped Data
            CombinedDoorOptions.ShuntPassbackEgressData = data;

            // The whole shared object is serialised, not just this section. The stored JSON
            // therefore also holds any sections that the other door option readers have already
            // filled in.
            return JsonSerializer.Serialize(CombinedDoorOptions);
        }
    }
}
