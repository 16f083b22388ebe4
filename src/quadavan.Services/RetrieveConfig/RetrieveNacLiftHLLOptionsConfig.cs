/*
 * Decodes the NAC lift HLL options response into HLLOptionsData of CombinedLiftOptions and returns
 * the whole combined object as JSON.
 */
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using System.Net.Sockets;
using System.Text.Json;

namespace quadavan.Services.RetrieveConfig
{
    class RetrieveNacLiftHLLOptionsConfig : RetrieveNacDoorLiftOptionsConfig
    {
        public RetrieveNacLiftHLLOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.NAC_Lift;
            _subHeader = SubHeader.NAC_Lift_HLLOptions;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // 1232 Lift- NAC_lift_options_rqst
            NacLiftHLLOptionsData data = new NacLiftHLLOptionsData();
            // Bank, car, total floors and flags occupy offsets 4 to 7.
            int index = 4;
            data.LiftBank = TcUtility.GetByte(packet, ref index);
            data.LiftCar = TcUtility.GetByte(packet, ref index);
            data.TotalFloors = TcUtility.GetByte(packet, ref index);
            data.LiftFlags = TcUtility.GetByte(packet, ref index);
            data.LandingFloors = new List<byte>();
            // Exactly eight landing floor bytes are read from offsets 8 to 15, whatever
            // TotalFloors holds.
            for (int i = 0; i < 8; ++i)
            {
                data.LandingFloors.Add(TcUtility.GetByte(packet, ref index));
            }
            CombinedLiftOptions.HLLOptionsData = data;

            return JsonSerializer.Serialize(CombinedLiftOptions);
        }
    }
}
