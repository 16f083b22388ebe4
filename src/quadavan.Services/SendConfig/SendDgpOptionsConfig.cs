using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Common;
using quadavan.Services.RetrieveConfig;
using System.Text.Json;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// Sends DGP configuration for both listed device types. After a successful add it also sends a
    /// separate DGP options packet, built from the data kept by EncodeConfigDataAsync.
    /// </summary>
    [Config(DeviceType.Dgp256)]
    [Config(DeviceType.ModularDgp)]
    class SendDgpOptionsConfig : SendDgpConfig
    {
        /// <summary>
        /// Set during encoding and read again in ExecuteCommandAsync, so encoding must run first.
        /// </summary>
        protected DgpOptionsGroupedData _dgpOptionsGroupedData;

        public SendDgpOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            if (configData != null)
            {
                _dgpOptionsGroupedData = JsonSerializer.Deserialize<DgpOptionsGroupedData>(configData);
                // When common options are present, only the common options packet is encoded.
                // Otherwise the base encoding is used.
                if (_dgpOptionsGroupedData != null && _dgpOptionsGroupedData.CommonDgpOptions != null)
                {
                    // send common options data
                    byte[] data = PackCommonDgpOptions(_dgpOptionsGroupedData.CommonDgpOptions);
                    return Task.FromResult<IList<byte[]>>([data]);
                }
            }
            return base.EncodeConfigDataAsync(configData);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            var ec = await base.ExecuteCommandAsync();
            // The follow-up options packet is sent only after a successful Add with Options 0, and
            // only while the DGP is being polled.
            if (ec == ErrorCode.NoError && _msg.ConfigCommand == ConfigCommand.Add && _msg.Options == 0 && _isDgpPolled)
            {
                if (_sendDgpPacket)
                {
                    // we have to wait for a while because DGP will be offline until the RAS sends a DGP packet in online state after max of about 10 seconds.
                    // Because the dgp poll interval is less than 10 seconds,
                    // we have no idea when RAS sends dgp packet whether it is in offline or online state.
                    // So we always wait for a 11/12 seconds to make sure DGP options are sent when RAS sends a DGP packet in online state.
                    await Task.Delay(DgpOnlineWaitTime);
                }
                // This result replaces the base result, so a failure here is what the caller sees.
                ec = await SendDgpOptionsToController();
            }
            return ec;
        }

        protected virtual async Task<ErrorCode> SendDgpOptionsToController()
        {
            return await SendPacketToController(PackDgpOptionsData());
        }

        /// <summary>
        /// Subclasses may change the payload. The length byte in PackDgpOptionsData follows
        /// whatever count this returns.
        /// </summary>
        protected virtual List<byte> PackDgpOptionsPayload()
        {
            return
            [
                (byte)_dgpOptionsGroupedData.DgpOptions.EolResistor,
                (byte)_dgpOptionsGroupedData.DgpOptions.InputResetTimer,
                (byte)_dgpOptionsGroupedData.DgpOptions.SirenMode,
                (byte)_dgpOptionsGroupedData.DgpOptions.InputExpTypes
            ];
        }

        private List<byte> PackDgpOptionsData()
        {
            // With no options in the data, a default DgpOptionsData is packed instead of failing.
            _dgpOptionsGroupedData ??= new DgpOptionsGroupedData();
            if (_dgpOptionsGroupedData.DgpOptions == null)
            {
                _dgpOptionsGroupedData.DgpOptions = new DgpOptionsData();
            }
            var payload = PackDgpOptionsPayload();
            // Layout is header, then the payload length, then the payload. The unit shell header
            // is added last, for this device number.
            List<byte> pkt =
            [
                (byte)GalbevexProtocol.Header.DgpOptions,
                (byte)payload.Count
            ];
            pkt.AddRange(payload);
            var deviceNr = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            GalbevexProtocol.AddUnitShellHeader(pkt, deviceNr);
            return pkt;
        }
    }
}
