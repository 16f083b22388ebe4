/*
 * Builds the DGP options configuration for DGP and LAN DGP devices and sends it as up to two kinds
 * of packet. EncodeConfigDataAsync reads the grouped JSON, keeps the per-panel options in
 * _dgpOptionsData and encodes only the common options when they are present. ExecuteCommandAsync
 * then runs the base send and, on a successful plain save of a polled DGP, sends the per-panel
 * options as an extra packet.
 */
using TecomProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using System.Text.Json;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.Dgp)]
    [Config(DeviceType.LanDgp)]
    class SendDgpOptionsConfig : SendDgpConfig
    {
        /// <summary>
        /// Per-panel options captured from the last decoded JSON; they stay null when the JSON had
        /// none, and PackDgpOptionsData then uses a default object.
        /// </summary>
        private DgpOptionsData _dgpOptionsData = null;

        public SendDgpOptionsConfig(ICommsConnection commsConnection)
             : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            if (configData != null)
            {
                // The per-panel options are stored even when CommonDgpOptions is null, so the
                // later save packet still carries them.
                DgpOptionsGroupedData data = JsonSerializer.Deserialize<DgpOptionsGroupedData>(configData);
                if (data != null)
                {
                    _dgpOptionsData = data.DgpOptions;
                    if (data.CommonDgpOptions != null)
                    {
                        // When common options exist, they are the only packet returned and the
                        // base encoding is skipped.
                        byte[] commonOptions = PackCommonDgpOptions(data.CommonDgpOptions);
                        return Task.FromResult((IList<byte[]>)new List<byte[]> { commonOptions });
                    }
                }
            }

            // A null string, a JSON null, or grouped data without common options all fall through
            // to the base encoding.
            return base.EncodeConfigDataAsync(configData);
        }

        public override async Task<ErrorCode> ExecuteCommandAsync()
        {
            ErrorCode err = await base.ExecuteCommandAsync();

            // Send DGP options as a separate packet when saving
            if (err == ErrorCode.NoError && _msg.ConfigCommand == ConfigCommand.SaveConfig && _msg.Options == 0 && _isDgpPolled)
            {
                if (_sendDgpPacket)
                {
                    // Waits DgpOnlineWaitTime before the extra packet whenever _sendDgpPacket is
                    // set.
                    await Task.Delay(DgpOnlineWaitTime);
                }
                // The result of this send replaces the base result, so a failure here is what the
                // caller sees.
                err = await SendPacketToController(PackDgpOptionsData());
            }

            return err;
        }

        /// <summary>
        /// Enable / disable options for all DGPs in the system are responsibility of the common options object
        /// This is extra packet for dgp options per panel
        /// </summary>
        private List<byte> PackDgpOptionsData()
        {
            if (_dgpOptionsData == null)
            {
                _dgpOptionsData = new DgpOptionsData();
            }

            // Each option is cast to one byte, so any value above 255 keeps only its low byte.
            var innerData = new List<byte> {
                (byte)_dgpOptionsData.EolResistor,
                (byte)_dgpOptionsData.InputResetTimer,
                (byte)_dgpOptionsData.SirenMode,
                (byte)_dgpOptionsData.InputExpTypes
            };

            // The inner data always holds four bytes, so before the shell header the packet reads
            // 0x74, 0x04, then EolResistor, InputResetTimer, SirenMode and InputExpTypes.
            var dataList = new List<byte>
            {
                0x74,
                (byte)innerData.Count
            };
            dataList.AddRange(innerData);
            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            // The device number taken from the UID is handed to AddUnitShellHeader together with
            // the packet built so far.
            TecomProtocol.AddUnitShellHeader(dataList, deviceNumber);

            return dataList;
        }
    }
}
