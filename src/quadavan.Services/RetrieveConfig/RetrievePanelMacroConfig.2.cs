/*
 * Retrieves panel macro configuration. On Dgp4 and Dgp8 panels, a request whose StartUid carries a
 * non-zero sub-panel number goes to a RetrieveDgpMacroConfig handler built on the same connection.
 * Every other request goes through the base class's ExecuteCommandAsync. DecodePacket unpacks one
 * macro record from offset 3 into PanelMacroData JSON.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute((byte)DeviceType.PanelMacro)]
    internal class RetrievePanelMacroConfig : RetrieveCommonConfig
    {
        public RetrievePanelMacroConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.PanelMacros;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var data = new PanelMacroData();
            var index = 3;

            // One byte packs three fields. The low four bits give MacroType, bit 0x40 gives
            // OutputType 1 or 0, and bit 0x80 sets InvertOutput, so 0xC3 yields type 3, output
            // type 1 and inverted. Bits 0x10 and 0x20 are not read.
            var macroType = TcUtility.GetByte(packet, ref index, 0);
            data.MacroType = (byte)(macroType & 0x0F);
            data.OutputType = (byte)((macroType & 0x40) > 0 ? 1 : 0);
            data.InvertOutput = (macroType & 0x80) != 0;
            data.MacroTime = TcUtility.GetByte(packet, ref index, 0);
            data.OutputNo = TcUtility.GetUInt16(packet, ref index);
            data.MacroLogic = TcUtility.GetByte(packet, ref index, 0);
            data.MacroInputType = TcUtility.GetByte(packet, ref index, 0);
            data.Input1No = TcUtility.GetUInt16(packet, ref index);
            data.Input2No = TcUtility.GetUInt16(packet, ref index);
            data.Input3No = TcUtility.GetUInt16(packet, ref index);
            data.Input4No = TcUtility.GetUInt16(packet, ref index);

            //Return to the caller...
            return JsonSerializer.Serialize(data);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            if ((_controllerData.Model == PanelModel.Dgp4) || (_controllerData.Model == PanelModel.Dgp8))
            {
                var subPanelNo = UidHelper.GetParentNumber(_msg.StartUid);
                // A parent number of 0 falls through to the base retrieval, as do all other panel
                // models.
                if (subPanelNo != 0)
                {
                    return await RetrieveDgpMacroData(subPanelNo);
                }
            }
            return await base.ExecuteCommandAsync();
        }

        private async Task<ErrorCode> RetrieveDgpMacroData(int dgpNo)
        {
            // Only the device numbers of the requested range are kept. They are rebuilt into
            // DgpMacro UIDs under the same controller and DGP number.
            var start = UidHelper.GetDeviceNumber(_msg.StartUid);
            var end = UidHelper.GetDeviceNumber(_msg.EndUid);

            //First do the macro information...
            var handler = new RetrieveDgpMacroConfig(_commsConnection);
            var dgpUidContext = (int)DeviceType.DgpMacro;
            // The range is set on the handler before it executes, and the handler's error code
            // becomes this command's result unchanged.
            await handler.SetParameterAsync(new RetrieveDeviceMsg
            {
                StartUid = UidHelper.BuildDeviceUid((DeviceType)dgpUidContext, _controllerData.Id, dgpNo, start),
                EndUid = UidHelper.BuildDeviceUid((DeviceType)dgpUidContext, _controllerData.Id, dgpNo, end),
            });
            return await handler.ExecuteCommandAsync();
        }
    }
}
