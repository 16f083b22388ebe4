/*
 * Sends controller options to V8 controllers in two packets. EncodeConfigDataAsync splits the
 * grouped JSON: the common DGP options become the single block for the base send, and the V8
 * options are kept in a field. ExecuteCommandAsync runs the base send first, then, only on
 * success, builds a second packet from that field with PackV8ControllerOptionsData and sends it.
 * The field is set only by EncodeConfigDataAsync, so the V8 packet goes out only if that method
 * stored options earlier in the same instance.
 */
using quadavan.Entities;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// Used for sending controller options to a Tecom V8 controller. Tecom V8 controller
    /// has different settings. Please see Tecom 5000 system technical manual and controller
    /// section for more details. The controller settings include task start times and panel polling options.
    /// </summary>
    [Config(DeviceType.RT3v8)]
    [Config(DeviceType.RT4v8)]
    class SendV8ControllerOptionsConfig : SendDgpConfig
    {
        #region Fields
        /// <summary>
        /// Null until EncodeConfigDataAsync finds common DGP options in the JSON. It stays null on
        /// the fallback encoding, and a null value makes ExecuteCommandAsync skip the V8 packet.
        /// </summary>
        V8ControllerOptionsData _v8ControllerOptionsData;
        #endregion

        public SendV8ControllerOptionsConfig(ICommsConnection commsConnection) : base(commsConnection) { }

        #region Functions
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string? configData)
        {
            // Grouped JSON splits into two parts: common DGP options packed as one block here, and
            // V8 options kept for a later packet. Null data, or JSON without the common options,
            // falls back to the base encoding.
            if (configData != null)
            {
                var configJson = System.Text.Json.JsonSerializer.Deserialize<V8ControllerOptionsGroupedData>(configData);
                if (configJson != null && configJson.CommonDgpOptions != null)
                {
                    // This can still be null when the JSON has common options but no V8 section;
                    // the common block is sent anyway.
                    _v8ControllerOptionsData = configJson.V8ControllerOptions;
                    var data = PackCommonDgpOptions(configJson.CommonDgpOptions);
                    return Task.FromResult<IList<byte[]>>(new List<byte[]> { data });
                }
            }
            return base.EncodeConfigDataAsync(configData);
        }

        public async override Task<ErrorCode> ExecuteCommandAsync()
        {
            var erc = await base.ExecuteCommandAsync();
            // The V8 packet follows only a successful plain send: the command is Send, Options is
            // zero, the DGP was polled and V8 options were captured. Any other case returns the
            // base result unchanged.
            if (erc == ErrorCode.Success && _msg.ConfigCommand == ConfigCommand.Send && _msg.Options == 0
                && _isDgpPolled && _v8ControllerOptionsData != null)
            {
                //
                // If required pack up data and send to device
                //
                if (_sendDgpPacket)
                    await Task.Delay(DgpOnlineWaitTime);

                // The V8 send result replaces the base success code, so a failure here is what the
                // caller sees.
                erc = await SendPacketToController(PackV8ControllerOptionsData());
            }
            return erc;
        }

        private List<byte> PackV8ControllerOptionsData()
        {
            // The field order sets the byte layout, so fields must not be reordered. Two-byte
            // values go low byte first, and the casts drop higher bits: a CardOffsetA of 300 gives
            // 0x2C then 0x01.
            var optionData = new List<byte>();
            optionData.Add(_v8ControllerOptionsData.RelayController);
            SendSystemOptionsConfig.AddSiteCode(optionData, _v8ControllerOptionsData.SiteCodeA);
            optionData.Add((byte)_v8ControllerOptionsData.CardOffsetA);
            optionData.Add((byte)(_v8ControllerOptionsData.CardOffsetA >> 8));
            SendSystemOptionsConfig.AddSiteCode(optionData, _v8ControllerOptionsData.SiteCodeB);
            optionData.Add((byte)_v8ControllerOptionsData.CardOffsetB);
            optionData.Add((byte)(_v8ControllerOptionsData.CardOffsetB >> 8));
            optionData.Add((byte)_v8ControllerOptionsData.PolledRas);
            optionData.Add((byte)(_v8ControllerOptionsData.PolledRas >> 8));
            optionData.Add((byte)_v8ControllerOptionsData.PolledDgp);
            optionData.Add((byte)(_v8ControllerOptionsData.PolledDgp >> 8));
            optionData.Add((byte)_v8ControllerOptionsData.Flags);
            optionData.Add(_v8ControllerOptionsData.AlarmPrefixDigits);
            optionData.Add((byte)_v8ControllerOptionsData.CardToPinTime);
            optionData.Add((byte)_v8ControllerOptionsData.DualCustodyTime);
            optionData.Add((byte)_v8ControllerOptionsData.ModeTime);
            optionData.Add((byte)_v8ControllerOptionsData.LockReleaseTime);
            optionData.Add((byte)_v8ControllerOptionsData.TamperRelay);
            optionData.Add((byte)_v8ControllerOptionsData.MainsFailRelay);
            optionData.Add((byte)_v8ControllerOptionsData.LowBatteryRelay);
            optionData.Add((byte)_v8ControllerOptionsData.HLL_Level);
            optionData.Add((byte)_v8ControllerOptionsData.LcdRas);
            optionData.Add((byte)(_v8ControllerOptionsData.LcdRas >> 8));
            optionData.Add((byte)_v8ControllerOptionsData.EgressRas);
            optionData.Add((byte)(_v8ControllerOptionsData.EgressRas >> 8));
            optionData.Add((byte)_v8ControllerOptionsData.RegionLimit);
            optionData.Add((byte)(_v8ControllerOptionsData.RegionLimit >> 8));
            optionData.Add((byte)_v8ControllerOptionsData.ToggleRas);
            optionData.Add((byte)(_v8ControllerOptionsData.ToggleRas >> 8));
            optionData.Add(_v8ControllerOptionsData.ForcedDoorDebounceTime);
            optionData.Add(_v8ControllerOptionsData.StartingArea);
            optionData.Add(_v8ControllerOptionsData.ControllerType);
            optionData.Add(_v8ControllerOptionsData.EOLResitor);

            // The frame starts with 0x27 and a length byte, followed by the option bytes. The
            // length is taken here, so it counts only the option fields.
            var bytesRead = new List<byte> { 0x27, (byte)optionData.Count };
            bytesRead.AddRange(optionData);

            var deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            optionData.Add((byte)deviceNumber);
            // The unit header uses the device number read from the message's DeviceUid.
            TecomProtocol.AddUnitShellHeader(bytesRead, deviceNumber);
            return bytesRead;
        }
        #endregion
    }
}
