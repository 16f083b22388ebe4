/*
 * Reads panel macro records and decodes each into PanelMacroData JSON. On Proton and ProtonPlus
 * panels, a range whose start UID has a nonzero parent number is handed to RetrieveDgpMacroConfig
 * instead.
 */
using System.Text.Json;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig;

[Config(DeviceType.Macro)]
internal class RetrievePanelMacroConfig : RetrieveCommonConfig
{
    public RetrievePanelMacroConfig(ICommsConnection commsConnection) : base(commsConnection)
    {
        _header = TecomProtocol.Header.DEVICE_CONFIG_READ_SELECTED_2;
    }

    protected override string DecodePacket(byte[] packet)
    {
        PanelMacroData panelMacroData = new PanelMacroData();

        int i = 3;

        // This byte packs three fields: bits 0-3 give the macro type, bit 6 the output type and
        // bit 7 the invert flag, while bits 4-5 are not read. For example, 0xC5 gives type 5,
        // output type 1 and inverted.
        byte lib = TcUtility.GetByte(packet, ref i);
        panelMacroData.MacroType = (byte)(lib & 0x0f);
        panelMacroData.OutputType = (byte)((lib & 0x40) > 0 ? 1 : 0);
        panelMacroData.InvertOutput = (lib & 0x80) != 0;

        panelMacroData.MacroTime = TcUtility.GetByte(packet, ref i);
        panelMacroData.OutputNo = TcUtility.GetUInt16(packet, ref i);
        panelMacroData.MacroLogic = TcUtility.GetByte(packet, ref i);
        // 1   Macro Input Type
        panelMacroData.MacroInputType = TcUtility.GetByte(packet, ref i);
        panelMacroData.Input1No = TcUtility.GetUInt16(packet, ref i);
        panelMacroData.Input2No = TcUtility.GetUInt16(packet, ref i);
        panelMacroData.Input3No = TcUtility.GetUInt16(packet, ref i);
        panelMacroData.Input4No = TcUtility.GetUInt16(packet, ref i);

        return JsonSerializer.Serialize(panelMacroData, (JsonSerializerOptions?)null);
    }

    public override Task<ErrorCode> ExecuteCommandAsync()
    {
        // Any other model, or a parent number of 0, falls through to the base retrieval.
        if (_controllerData!.Model == PanelModel.Proton || _controllerData.Model == PanelModel.ProtonPlus)
        {
            int dgpNo = UidHelper.GetParentNumber(_msg!.StartUid);
            if (dgpNo != 0)
            {
                return RetrieveDgpMacroData(dgpNo);
            }

            return base.ExecuteCommandAsync();
        }

        return base.ExecuteCommandAsync();
    }

    /// <summary>
    /// Rebuilds the start and end UIDs as DgpMacro UIDs for this controller and DGP number, keeping
    /// the device numbers from the request. The new handler shares this connection, and
    /// SetParameterAsync is called before ExecuteCommandAsync so the handler receives that range
    /// first.
    /// </summary>
    private async Task<ErrorCode> RetrieveDgpMacroData(int dgpNo)
    {
        int start = UidHelper.GetDeviceNumber(_msg!.StartUid);
        int end = UidHelper.GetDeviceNumber(_msg.EndUid);

        RetrieveDgpMacroConfig handler = new RetrieveDgpMacroConfig(_commsConnection!);
        var msg = new RetrieveDeviceMsg
        {
            StartUid = UidHelper.BuildDeviceUid(DeviceType.DgpMacro, _controllerData!.Id, dgpNo, start),
            EndUid = UidHelper.BuildDeviceUid(DeviceType.DgpMacro, _controllerData.Id, dgpNo, end)
        };

        await handler.SetParameterAsync(msg);
        return await handler.ExecuteCommandAsync();
    }
}
