/*
 * Sends IO module options to a controller as a chain of packets. Once the inherited DGP options
 * packet succeeds, it sends a reader options packet, then OSDP LED delete packets for buses 4 and
 * 5, then OSDP LED option packets for whichever of those buses use the OSDP protocol. The shared
 * onboard-config packers build each extra packet, and it is then wrapped in a unit shell header
 * addressed by the device number captured at the start of the send. The options payload itself
 * extends the inherited one with four trailing IO module bytes.
 */
using System.Text.Json;
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

using Abp.Collections.Extensions;
using Microsoft.EntityFrameworkCore;

namespace quadavan.Services.SendConfig;

[Config(DeviceType.IOModule)]
class SendIOModuleOptionsConfig : SendDgpOptionsConfig
{
    /// <summary>
    /// Set at the start of SendDgpOptionsToController and read by every header-adding packer here,
    /// so those packers must only run after that assignment.
    /// </summary>
    private int _dgpNo;

    public SendIOModuleOptionsConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
    }

    protected override async Task<ErrorCode> SendDgpOptionsToController()
    {
        _dgpNo = _msg.DeviceUid.GetDeviceNumber();

        ErrorCode result = await base.SendDgpOptionsToController();
        if (result == ErrorCode.Success)
        {
            // Reader options are sent only if the base options packet succeeded, and their result
            // becomes the method's result.
            result = await SendPacketToController(PackReaderOptionsData());
            if (result == ErrorCode.Success)
            {
                // LED options on both buses are deleted before any are re-sent, so a bus that is
                // no longer OSDP ends up with no LED options.
                for (int busId = 4; busId <= 5; busId++)
                {
                    await SendPacketToController(PackOsdpLedOptionsDelete(busId));
                }

                await PackOsdpLedOptionsDataAndSend();
            }
        }

        return result;
    }


    List<byte> PackOsdpLedOptionsDelete(int busId)
    {
        List<byte> config = SendOnboardConfig.PackOsdpLedOptionsDelete(busId);
        GalbevexProtocol.AddUnitShellHeader(config, _dgpNo);
        return config;
    }

    async Task PackOsdpLedOptionsDataAndSend()
    {
        for (int busId = 4; busId <= 5; busId++)
        {
            // With ReaderOptions null or empty, or with no entry for this bus, busData is null, so
            // the protocol check below compares null with Osdp and the bus is skipped.
            BusConfigData busData = _dgpOptionsGroupedData.ReaderOptions.IsNullOrEmpty() ? null : _dgpOptionsGroupedData.ReaderOptions.FirstOrDefault(x => x.BusId == busId);
            if (busData?.ProtocolId.GetProtocol() != Protocol.Osdp)
            {
                continue;
            }

            List<byte> config = SendOnboardConfig.PackOsdpLedOptions(busId, _dgpOptionsGroupedData.OsdpLedFeatures);
            // An empty packed result means there is nothing to send for this bus.
            if (config.IsNullOrEmpty())
            {
                continue;
            }

            GalbevexProtocol.AddUnitShellHeader(config, _dgpNo);
            ErrorCode erc = await SendPacketToController(config);
        }
    }

    List<byte> PackReaderOptionsData()
    {
        List<byte> packet = SendOnboardConfig.PackReaderOptionsData(_dgpOptionsGroupedData.ReaderOptions);
        GalbevexProtocol.AddUnitShellHeader(packet, _dgpNo);
        return packet;
    }

    override protected List<byte> PackDgpOptionsPayload()
    {
        List<byte> packet = base.PackDgpOptionsPayload();

        // These four bytes follow the inherited payload; each value is cast to byte, so anything
        // above 255 keeps only its low 8 bits.
        packet.Add((byte)_dgpOptionsGroupedData.DgpOptions.RelayControllerCount);
        packet.Add((byte)_dgpOptionsGroupedData.DgpOptions.InternalSirenMode);
        packet.Add((byte)_dgpOptionsGroupedData.DgpOptions.StrobeMode);
        packet.Add((byte)_dgpOptionsGroupedData.DgpOptions.BatteryChargeLimit);

        return packet;
    }
}
