/*
 * Decodes the NAC lift general options response into GeneralOptionsData of CombinedLiftOptions. It
 * returns the whole combined object as JSON, so parts already set on it are serialized alongside.
 */
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using System.Net.Sockets;
using System.Text.Json;

namespace quadavan.Services.RetrieveConfig
{
    class RetrieveNacLiftGeneralOptionsConfig : RetrieveNacDoorLiftOptionsConfig
    {
        public RetrieveNacLiftGeneralOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.NAC_Lift;
            _subHeader = SubHeader.NAC_Lift_Options;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // 1232 Lift- NAC_lift_options_rqst
            NacLiftGeneralData data = new NacLiftGeneralData();
            // Fields start at offset 4: override group (2 bytes), security group (2), then key bus
            // address, sub address and device number (1, 1, 2). The lift flags byte comes last, at
            // offset 12.
            int index = 4;
            data.OverrideGroup = TcUtility.GetUInt16(packet, ref index);
            data.SecurityGroup = TcUtility.GetUInt16(packet, ref index);
            NacMappingData keyData = new NacMappingData()
            {
                BusAddress = TcUtility.GetByte(packet, ref index),
                SubAddress = TcUtility.GetByte(packet, ref index),
                DeviceNumber = TcUtility.GetUInt16(packet, ref index)
            };
            data.SecurityKeyLocation = keyData;
            data.LiftFlags = TcUtility.GetByte(packet, ref index);
            CombinedLiftOptions.GeneralOptionsData = data;

            return JsonSerializer.Serialize(CombinedLiftOptions);
        }
    }
}
