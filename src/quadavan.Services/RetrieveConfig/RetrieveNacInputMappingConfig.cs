/*
 * Decodes one input-mapping reply into JSON. It reads an input type and a door number, then the
 * bus address, sub-address and device number of the mapped input. For most panel models it
 * converts the door number from one relative to the door group into an absolute number.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacInputMappingConfig : RetrieveSubHeaderDeviceConfig
    {
        public RetrieveNacInputMappingConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.ControllerOutputs;
            _subHeader = GalbevexProtocol.SubHeader.OutputsConfigurationOutputMapping;
        }

        protected override string DecodePacket(byte[] packet)
        {         
            int startIndex = 4;
            NacInputMappingData data = new NacInputMappingData
            {
                InputType = TcUtility.GetByte(packet, ref startIndex),
                DoorNumber = TcUtility.GetByte(packet, ref startIndex)
            };

            // DoorNumber = 0 if InputType = 5
            if (data.InputType == 5)
            {
                // An input type of 5 never carries a door, so the door number is forced to 0.
                data.DoorNumber = 0;
            }
            else
            {
                // The two adapter models already report absolute door numbers. All other models
                // report numbers relative to the door group, which are shifted here.
                if (_controllerData.Model != PanelModel.NetworkAdapterController && _controllerData.Model != PanelModel.Nac42Adapter)
                {
                    int dgpStartDoorNo = ServiceCoreConsts.NacStartDoorNo(UidHelper.GetParentNumber(_msg.StartUid));
                    // If the group starts at door 9 and the reply gives door 2, the stored number
                    // is 9 + 1 = 10. The byte cast wraps any sum above 255.
                    data.DoorNumber = (byte)(dgpStartDoorNo + (data.DoorNumber - 1));
                }
            }

            // Reading continues at offset 6, straight after the input type and door number bytes.
            NacMappingData mappedInput = new NacMappingData
            {
                BusAddress = TcUtility.GetByte(packet, ref startIndex),
                SubAddress = TcUtility.GetByte(packet, ref startIndex),
                DeviceNumber = TcUtility.GetUInt16(packet, ref startIndex),
            };
            data.MappedInput = mappedInput;

            return JsonSerializer.Serialize(data);
        }
    }
}
