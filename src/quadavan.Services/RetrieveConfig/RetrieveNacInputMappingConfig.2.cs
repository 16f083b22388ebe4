/*
 * Decodes one input mapping reply into JSON. The input type and door number are followed by the
 * bus address, sub-address and device number of the mapped input. Door numbers are adjusted
 * according to the input type and the controller model before serialization.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;


namespace quadavan.Services.RetrieveConfig
{
    internal class RetrieveNacInputMappingConfig : RetrieveSubHeaderDeviceConfig
    {
        public RetrieveNacInputMappingConfig (ICommsConnection commsConnection)
            : base(commsConnection, true)
        {
            _header = GalbevexProtocol.Header.NAC_INPUT_MAPPING;
            _subHeader = GalbevexProtocol.SubHeader.INFO;
        }

        protected override string DecodePacket(byte[] packet)
        {
            // Decode the packet
            int index = 4;
            var data = new NacInputMappingData();
            data.InputType = TcUtility.GetByte(packet, ref index, 0x00);
            data.DoorNumber = TcUtility.GetByte(packet, ref index, 0x00);

            // Input type 0x05 clears the door number.
            if (data.InputType == 0x05)
            {
                // Lift Floor Input, doors are not used
                data.DoorNumber = 0x00;
            }
            else
            {
                // Issue #108094 0x47-0x46 is not used for some model
                if (_controllerData.Model != PanelModel.NAC_DRI_V2 && _controllerData.Model != PanelModel.NAC_BOX_V2)
                {
                    // Convert the DGP-relative door number to the panel door number
                    int iDgpStart = (UidHelper.GetParentNumber(_msg.StartUid) - 1) * 4 + 17;
                    // With parent number 2 the group starts at (2-1)*4+17 = 21, so door 3 becomes
                    // 21+2 = 23. A door of 0 would give 20.
                    data.DoorNumber = (byte)(iDgpStart + (data.DoorNumber - 1));
                }
            }

            NacMappingData mappingData = new NacMappingData();
            // After the two leading bytes, the mapped input occupies offsets 6 to 9: bus,
            // sub-address and a 16-bit device number.
            mappingData.BusAddress = TcUtility.GetByte(packet, ref index, 0x00);
            mappingData.SubAddress = TcUtility.GetByte(packet, ref index, 0x00);
            mappingData.DeviceNumber = TcUtility.GetUInt16(packet, ref index);

            data.MappedInput = mappingData;

            return JsonSerializer.Serialize(data);
        }
    }
}
