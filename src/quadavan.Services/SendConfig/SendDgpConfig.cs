/*
 * Encodes and sends dual gang programmer options. If the options on the device already match, the
 * send is skipped. SendToController first requests the current options with a keep-alive packet
 * and compares the reply with the new packet, and it sends only when they differ. NAC models get
 * special handling: their deletes report Success without sending, and their options packets are
 * not sent. Encoding packs unit number, flags, a 16-bit model and mode. The device's known model
 * replaces the configured one, and the Polled flag is stored in _isDgpPolled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.DualGangProgrammer)]
    internal class SendDgpConfig : SendBaseConfig
    {
        /// <summary>
        /// Set before the keep-alive query and cleared when the reply matches the new packet;
        /// decides whether the real packet is sent.
        /// </summary>
        protected bool _sendDgpPacket;
        protected const int DgpOnlineWaitTime = 45 * 1000;
        /// <summary>
        /// 10 * 1000 ms is a 10-second wait, returned as the busy retry delay.
        /// </summary>
        protected const int BusyRetryInterval = 10 * 1000;
        protected bool _isDgpPolled;

        public SendDgpConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {

        }

        protected override int GetBusyDelayTime()
        {
            return BusyRetryInterval;
        }

        protected override async Task<byte[]> SendToController(IList<byte> packet)
        {
            if (packet != null)
            {
                // Only options packets go through the compare-before-send path; all other packets
                // are sent directly.
                if (packet.ElementAt(0) == (byte)TecomProtocol.Header.DualGangProgrammerOptions)
                {
                    if (!TcUtility.IsNACModel(_nodeType))
                    {
                        int dgpNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                        // The query frame is KeepAlive, a length of 3, the options header, and the
                        // unit number twice.
                        List<byte> packetData = new List<byte>() { (byte)TecomProtocol.Header.KeepAlive, 3, (byte)TecomProtocol.Header.DualGangProgrammerOptions, (byte)dgpNo, (byte)dgpNo };
                        _sendDgpPacket = true;
                        byte[] reply = await base.SendToController(packetData);
                        List<byte[]> replyData = RetrieveConfig.RetrieveBaseConfig.ParseResponsePacket(reply);
                        if (replyData.Count == 1)
                        {
                            // The new options are sent only if the reply parses to exactly one
                            // record and its hex text differs from the new packet; any other reply
                            // count leaves the flag true.
                            _sendDgpPacket = TecomProtocol.GetDataInHex(replyData[0]) != TecomProtocol.GetDataInHex(packet.ToArray());
                        }

                        // When the options already match, the query reply is returned as if the
                        // packet had been sent.
                        return _sendDgpPacket ? await base.SendToController(packet) : reply;
                    }
                }
                else
                {
                    return await base.SendToController(packet);
                }
            }

            // Reached for a null packet and for options packets on NAC models, so nothing is sent.
            return null;
        }

        protected override Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            if (TcUtility.IsNACModel(_nodeType))
            {
                return Task.FromResult<ErrorCode>(ErrorCode.Success);
            }
            else
            {
                return base.SendDeleteConfig(deviceUid);
            }
        }

        /// <param name="commonOptionsData"></param>
        /// <returns></returns>
        protected byte[] PackCommonDgpOptions(DgpData commonOptionsData)
        {
            // unitNum, flags, modell, modelh, mode

            List<byte> packet = new List<byte>();
            int dgpNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            packet.Add((byte)dgpNumber);
            // When the device model is known, it replaces the model in the config data, so the
            // packet carries the device's model.
            if (_deviceModel.HasValue && (commonOptionsData.Model != (int)_deviceModel))
            {
                commonOptionsData.Model = (int)_deviceModel.Value;
            }
            // Stores whether the Polled bit is set, for use after packing.
            _isDgpPolled = (commonOptionsData.Flags & (byte)DgpFlag.Polled) > 0;
            packet.Add((byte)commonOptionsData.Flags);
            packet.Add((byte)commonOptionsData.Model);
            // The model is written low byte first: for example, 0x0123 gives 0x23 and then 0x01.
            packet.Add((byte)(commonOptionsData.Model >> 8));
            packet.Add((byte)commonOptionsData.Mode);

            // The frame is header, payload length, then payload; the payload is five bytes here:
            // unit, flags, model low, model high, mode.
            List<byte> data = new List<byte>() { (byte)TecomProtocol.Header.DualGangProgrammerOptions, (byte)packet.Count };
            data.AddRange(packet);
            return data.ToArray();
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            if (configData != null)
            {
                DgpOptionsGroupedData aggrData = JsonSerializer.Deserialize<DgpOptionsGroupedData>(configData);
                if (aggrData != null)
                {
                    DgpData commonOptionsData = aggrData.CommonDgpOptions;
                    if (commonOptionsData != null)
                    {
                        byte[] data = PackCommonDgpOptions(commonOptionsData);
                        return Task.FromResult<IList<byte[]>>(new List<byte[]> { data });

                    }
                }
            }

            // Null config data, a null result from deserializing, or missing common options fall
            // back to the base encoding.
            return base.EncodeConfigDataAsync(configData);
        }
    }
}
