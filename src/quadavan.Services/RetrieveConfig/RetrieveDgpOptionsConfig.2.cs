/*
 * Retrieves one DGP's options as a single config and stores them together with the common DGP
 * options already saved for that DGP. The start UID serves as the parent UID, and its device
 * number routes the unit shell header. DecodePacket reads four option bytes, then looks up the
 * stored config of the matching non-deleted DGP device under this controller and copies its common
 * options and model into the result, so a retrieve does not wipe the common part.
 * ExecuteCommandAsync sends one header-only request and turns any exception into
 * RETRIEVE_CONFIG_FAILED.
 */
namespace quadavan.Services.RetrieveConfig;

using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

using static quadavan.ServiceCore.Shared.TecomProtocol;

[Config(DeviceType.DGP)]
class RetrieveDgpOptionsConfig : RetrieveCommonSingleConfig
{
    public RetrieveDgpOptionsConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _header = Header.DGP_OPTIONS_CFG;
    }

    // DGP options does not have UID, added panel UID as UID
    protected override string GetParentUid()
    {
        return _msg.StartUid;
    }

    protected override int GetConfigSubType(byte[] d)
    {
        // Always 0, so every reply is treated as the same config sub-type.
        return 0;
    }

    protected override string DecodePacket(byte[] packet)
    {
        var dgpOptions = new DgpOptionsData();
        // Options start at offset 2 and take four single bytes, offsets 2 to 5.
        var index = 2;
        dgpOptions.EolResistor = TcUtility.GetByte(packet, ref index);
        dgpOptions.InputResetTimer = TcUtility.GetByte(packet, ref index);
        dgpOptions.SirenMode = TcUtility.GetByte(packet, ref index);
        dgpOptions.InputExpTypes = TcUtility.GetByte(packet, ref index);

        var retVal = new DgpOptionsGroupedData();
        retVal.DgpOptions = dgpOptions;

        var dgpDeviceType = UidHelper.GetDeviceType(_msg.StartUid);
        // The device type and number of the start UID pick the DGP row, matched on Address, Type
        // and the controller as parent.
        var dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);
        // The non-deleted device of the DGP type and address under this controller supplies the
        // stored common options. The new reply replaces only the per-DGP options.
        var cfg = _dbContext.Devices.Join(_dbContext.DeviceConfigs,
                dev => dev.Id,
                cfg => cfg.DeviceId,
                (dev, cfg) => new { dev, cfg })
            .Where(h => h.dev.ParentId == _controllerData.Id && h.dev.Address == dgpNo && h.dev.Type == dgpDeviceType && h.dev.IsDeleted == false)
            .Select(h => new { ConfigData = h.cfg.ConfigData })
            .FirstOrDefault();

        // With no stored row or empty config data, CommonDgpOptions is left unset and _model keeps
        // its previous value.
        if (cfg != null && !string.IsNullOrEmpty(cfg.ConfigData))
        {
            // Merge to existing DGP common options
            var dgpCommonOptions = JsonSerializer.Deserialize<DgpCommonData>(cfg.ConfigData);
            if (dgpCommonOptions != null)
            {
                retVal.CommonDgpOptions = dgpCommonOptions.CommonDgpOptions;
                _model = (short)dgpCommonOptions.CommonDgpOptions.Model; // Remember model for retrieving DGP status/controls
            }
        }

        return JsonSerializer.Serialize(retVal);
    }

    protected override void AddUnitShellHeader(List<byte> packet)
    {
        var dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);
        // Routed by the start UID's own device number, not a parent number.
        TecomProtocol.AddUnitShellHeader(packet, dgpNo);
    }

    public async override Task<ErrorCode> ExecuteCommandAsync()
    {
        var retVal = ErrorCode.OK;

        var dgpNo = UidHelper.GetDeviceNumber(_msg.StartUid);

        var packet = new List<byte>();

        // The request carries only the header byte; RetrieveConfigDataAsync sends it and handles
        // the replies.
        packet.Add((byte)_header);

        try
        {
            await RetrieveConfigDataAsync(packet);
        }
        catch (Exception)
        {
            // Any exception type is caught and reported only as this code.
            retVal = ErrorCode.RETRIEVE_CONFIG_FAILED;
        }

        return retVal;
    }
}
