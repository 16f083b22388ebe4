/*
 * Retrieves DGP macro records from the panel and turns each reply into JSON macro data.
 * ExecuteCommandAsync sets the DGP number from the parent part of the request's start UID before
 * the base retrieval runs. That number then routes the unit shell header on outgoing packets and
 * the device UIDs built for replies to the same DGP. Record numbers still left in the request list
 * after retrieval have their devices, and those devices' sub-devices, deleted from the device
 * table.
 */
namespace quadavan.Services.RetrieveConfig;

using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

using static quadavan.ServiceCore.Shared.TecomProtocol;

[Config(DeviceType.DGPMacro)]
class RetrieveDgpMacroConfig : RetrieveCommonConfig
{
    /// <summary>
    /// Stays -1 until ExecuteCommandAsync or GetDeviceUid reads the start UID; AddUnitShellHeader
    /// compares it with 16, so it has to be set before base.ExecuteCommandAsync builds any packet.
    /// </summary>
    private int _dgpNo = -1; // Set from the start UID for unit shell header routing

    public RetrieveDgpMacroConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _header = Header.DGP_MACRO_CFG;
    }

    protected override string DecodePacket(byte[] packet)
    {
        var macroData = new PanelMacroData();
        // Macro fields start at offset 3; bytes 0 to 2 are not read here.
        var index = 3;

        var flagByte = TcUtility.GetByte(packet, ref index);
        // Flag byte split: the low four bits give the macro type, bit 6 gives output type 0 or 1,
        // and bit 7 gives the invert flag. For example, 0xC3 gives type 3, output type 1 and
        // invert true; bits 4 and 5 are ignored.
        macroData.MacroType = (byte)(flagByte & 0x0F);
        macroData.OutputType = (byte)(((flagByte & 0x40) > 0) ? 1 : 0);
        macroData.InvertOutput = ((flagByte & 0x80) != 0);

        macroData.MacroTime = TcUtility.GetByte(packet, ref index);
        // The index advances by each field's width: flag to 4, time to 5, output number to 7,
        // logic to 8, input type to 9, and the four 16-bit inputs to 17, so a full reply covers
        // offsets 3 to 16.
        macroData.OutputNo = TcUtility.GetUInt16(packet, ref index);
        macroData.MacroLogic = TcUtility.GetByte(packet, ref index);
        macroData.MacroInputType = TcUtility.GetByte(packet, ref index);
        macroData.Input1No = TcUtility.GetUInt16(packet, ref index);
        macroData.Input2No = TcUtility.GetUInt16(packet, ref index);
        macroData.Input3No = TcUtility.GetUInt16(packet, ref index);
        macroData.Input4No = TcUtility.GetUInt16(packet, ref index);

        return JsonSerializer.Serialize(macroData);
    }

    protected override string GetDeviceUid(DeviceType deviceType, int recordNo)
    {
        // Recomputed on every call, so UIDs built while removing leftover records use the same DGP
        // number as the retrieval.
        _dgpNo = UidHelper.GetParentNumber(_msg.StartUid);
        return UidHelper.BuildDeviceUid(deviceType, _controllerData.Id, _dgpNo, recordNo);
    }

    public async override Task<ErrorCode> ExecuteCommandAsync()
    {
        _dgpNo = UidHelper.GetParentNumber(_msg.StartUid);
        return await base.ExecuteCommandAsync();
    }

    protected override void RemoveRequestListNotInPanel()
    {
        if (_requestList.Count > 0)
        {
            // Each remaining record number is turned into a macro UID under this controller and
            // DGP; numbers with no matching device are skipped.
            foreach (var recordNo in _requestList)
            {
                // These items not exists on panel should be removed in the device table in db
                var macroUid = GetDeviceUid(DeviceType.DGPMacro, recordNo);
                var device = _dbContext.Devices.FirstOrDefault(x => x.DeviceUid == macroUid);
                if (device is not null)
                {
                    // Sub-devices go first, then the macro device itself, and changes are saved
                    // once per deleted device.
                    DeleteSubDevices(device, DeviceType.DGPMacro);
                    _dbContext.Devices.Remove(device);
                    _dbContext.SaveChanges();
                }
            }
        }
    }

    // Override to use correct DGP output routing for each DGP
    protected override void AddUnitShellHeader(List<byte> packet)
    {
        // When dgpNo is 16, no unit shell header is needed
        if (_dgpNo != 16)
        {
            // The header carries the DGP number taken from the parent part of the start UID.
            TecomProtocol.AddUnitShellHeader(packet, _dgpNo);
        }
    }

}
