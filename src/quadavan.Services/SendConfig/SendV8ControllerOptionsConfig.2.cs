/*
 * Sends configuration for RAS1v8 and RAS2v8 devices, whose config data may carry both common DGP
 * options and V8 controller options. EncodeConfigDataAsync packs the common options for the base
 * DGP send and keeps the V8 options in a field. After a successful plain send, ExecuteCommandAsync
 * builds and sends a second packet from that field. If the data does not parse in that grouped
 * form, encoding falls back to the base class and no V8 packet follows.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.RAS1v8)]
    [Config(DeviceType.RAS2v8)]
    class SendV8ControllerOptionsConfig : SendDgpConfig
    {
        /// <summary>
        /// Set only by EncodeConfigDataAsync from grouped data; while it is null,
        /// ExecuteCommandAsync sends no V8 packet.
        /// </summary>
        private V8ControllerOptionsData _v8ControllerOptionsData;

        public SendV8ControllerOptionsConfig(ICommsConnection commsConnection)
            : base(commsConnection) { }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            if (configData != null)
            {
                V8ControllerOptionsGroupedData grouped = null;
                try
                {
                    // Malformed JSON leaves grouped null, and the data goes to base encoding
                    // instead of raising an error.
                    grouped = JsonSerializer.Deserialize<V8ControllerOptionsGroupedData>(configData);
                }
                catch (JsonException)
                {
                }

                if (grouped != null && grouped.CommonDgpOptions != null)
                {
                    _v8ControllerOptionsData = grouped.V8ControllerOptions;

                    var common = PackCommonDgpOptions(grouped.CommonDgpOptions);

                    return Task.FromResult<IList<byte[]>>(new List<byte[]> { common });
                }
            }
            return base.EncodeConfigDataAsync(configData);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode erc = await base.ExecuteCommandAsync();

            // The V8 packet follows only a successful Send with Options 0 when _isDgpPolled; if a
            // DGP packet was sent, it first waits DgpOnlineWaitTime.
            if (erc == ErrorCode.Success &&
                _msg.ConfigCommand == ConfigCommand.Send &&
                _msg.Options == 0 &&
                _isDgpPolled &&
                _v8ControllerOptionsData != null)
            {
                if (_sendDgpPacket)
                    await Task.Delay(DgpOnlineWaitTime);

                erc = await SendPacketToController(PackV8ControllerOptionsData());
            }

            return erc;
        }

        /// <summary>
        /// Fields are written in a fixed order; 16-bit values such as card offsets, polled RAS and
        /// DGP, LCD, egress, region limit and toggle go low byte first (1000 becomes 0xE8, 0x03),
        /// and the other values are cut to one byte.
        /// </summary>
        List<byte> PackV8ControllerOptionsData()
        {
            List<byte> payload = new List<byte>();

            payload.Add(_v8ControllerOptionsData.RelayController);

            SendSystemOptionsConfig.AddSiteCode(payload, _v8ControllerOptionsData.SiteCodeA);

            payload.Add((byte)_v8ControllerOptionsData.CardOffsetA);
            payload.Add((byte)(_v8ControllerOptionsData.CardOffsetA >> 8));

            SendSystemOptionsConfig.AddSiteCode(payload, _v8ControllerOptionsData.SiteCodeB);

            payload.Add((byte)_v8ControllerOptionsData.CardOffsetB);
            payload.Add((byte)(_v8ControllerOptionsData.CardOffsetB >> 8));

            payload.Add((byte)_v8ControllerOptionsData.PolledRas);
            payload.Add((byte)(_v8ControllerOptionsData.PolledRas >> 8));
            payload.Add((byte)_v8ControllerOptionsData.PolledDgp);
            payload.Add((byte)(_v8ControllerOptionsData.PolledDgp >> 8));

            payload.Add((byte)_v8ControllerOptionsData.Flags);
            payload.Add(_v8ControllerOptionsData.AlarmPrefixDigits);
            payload.Add((byte)_v8ControllerOptionsData.CardToPinTime);
            payload.Add((byte)_v8ControllerOptionsData.DualCustodyTime);
            payload.Add((byte)_v8ControllerOptionsData.ModeTime);
            payload.Add((byte)_v8ControllerOptionsData.LockReleaseTime);
            payload.Add((byte)_v8ControllerOptionsData.TamperRelay);
            payload.Add((byte)_v8ControllerOptionsData.MainsFailRelay);
            payload.Add((byte)_v8ControllerOptionsData.LowBatteryRelay);
            payload.Add((byte)_v8ControllerOptionsData.HLL_Level);

            payload.Add((byte)_v8ControllerOptionsData.LcdRas);
            payload.Add((byte)(_v8ControllerOptionsData.LcdRas >> 8));

            payload.Add((byte)_v8ControllerOptionsData.EgressRas);
            payload.Add((byte)(_v8ControllerOptionsData.EgressRas >> 8));

            payload.Add((byte)_v8ControllerOptionsData.RegionLimit);
            payload.Add((byte)(_v8ControllerOptionsData.RegionLimit >> 8));

            payload.Add((byte)_v8ControllerOptionsData.ToggleRas);
            payload.Add((byte)(_v8ControllerOptionsData.ToggleRas >> 8));
            payload.Add(_v8ControllerOptionsData.ForcedDoorDebounceTime);

            payload.Add(_v8ControllerOptionsData.StartingArea);
            payload.Add(_v8ControllerOptionsData.ControllerType);
            payload.Add(_v8ControllerOptionsData.EOLResitor);

            // The packet starts with the Config8Platform sub-header and then the payload length as
            // a single byte, followed by the payload.
            List<byte> packet = new List<byte>() { (byte)TecomProtocol.SubHeader.Config8Platform, (byte)payload.Count };
            packet.AddRange(payload);

            int nodeNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            payload.Add((byte)nodeNumber);

            // AddUnitShellHeader then wraps the packet for the node number taken from the
            // message's device uid.
            TecomProtocol.AddUnitShellHeader(packet, nodeNumber);

            return packet;
        }
    }
}
