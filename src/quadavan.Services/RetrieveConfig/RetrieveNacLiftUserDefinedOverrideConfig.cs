/*
 * Copies the raw group bytes of a NAC lift override map into CombinedLiftOptions, choosing the
 * target list by the sub header given at construction, and returns the combined object as JSON.
 */
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using System.Net.Sockets;
using System.Text.Json;

namespace quadavan.Services.RetrieveConfig
{
    class RetrieveNacLiftUserDefinedOverrideConfig : RetrieveNacDoorLiftOptionsConfig
    {
        public RetrieveNacLiftUserDefinedOverrideConfig(SubHeader subHeader, ICommsConnection commsConnection) 
            : base(commsConnection)
        {
            _header = Header.NAC_Lift;
            _subHeader = subHeader;
        }

        protected override string DecodePacket(byte[] packet)
        {
            int index = 4;
            List<byte> groupData = new List<byte>();
            // Byte 1 is taken as a length that includes the header and sub header bytes. For
            // example, 10 gives 8 data bytes from offset 4, and a value under 2 gives an empty
            // list.
            int totalSize = TcUtility.GetByte(packet, 1) - 2;
            for (int i = 0; i < totalSize; i++)
            {
                groupData.Add(TcUtility.GetByte(packet, ref index));
            }
            // Any other sub header leaves CombinedLiftOptions unchanged, but it is still
            // serialized.
            switch (_subHeader)
            {
                case SubHeader.NAC_Lift_OverrideMap:
                    {
                        CombinedLiftOptions.Override = groupData;
                        break;
                    }
                case SubHeader.NAC_Lift_SecKeyOverrideMap:
                    {
                        CombinedLiftOptions.SecurityKeyOverride = groupData;
                        break;
                    }
            }
            return JsonSerializer.Serialize(CombinedLiftOptions);
        }
    }
}
