/*
 * Sends DGP option settings to a controller. EncodeConfigDataAsync turns the JSON options into one
 * GetDgpOld-headed packet of number, flags, model and mode, and records whether bit 7 of the flags
 * is set. SendToController intercepts that packet on non-NAC models: it first reads the current
 * settings back and sends the new packet only when the read-back differs. On NAC models, deletes
 * are reported as successful without being sent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.DGP)]
    class SendDgpConfig : SendBaseConfig
    {
        /// <summary>
        /// Set while a read-back is in progress, then holds whether the new packet still has to be
        /// written.
        /// </summary>
        protected bool _sendDgpPacket;
        protected const int DgpOnlineWaitTime = 45000;
        /// <summary>
        /// Ten-second delay returned to the base class by GetBusyDelayTime.
        /// </summary>
        protected const int BusyRetryInterval = 10000;
        /// <summary>
        /// Set from bit 7 of the flags each time PackCommonDgpOptions runs.
        /// </summary>
        protected bool _isDgpPolled;

        public SendDgpConfig(ICommsConnection commsConnection)
            : base(commsConnection) { }

        protected override int GetBusyDelayTime()
        {
            return BusyRetryInterval;
        }

        /// <summary>
        /// A null packet returns null. A GetDgpOld packet on a NAC model also falls through to
        /// return null without being sent.
        /// </summary>
        protected override async Task<byte[]> SendToController(IList<byte> packet)
        {
            if (packet != null)
            {
                if (packet.ElementAt(0) == (byte)GalbevexProtocol.Header.GetDgpOld)
                {
                    if (!TcUtility.IsNACModel(_nodeType))
                    {
                        var num = UidHelper.GetDeviceNumber(_msg.DeviceUid);
                        // The read-back request puts GetDgpOld and the device number, twice,
                        // inside an OptionGroup packet with a length of 3.
                        var prt = new List<byte> { (byte)GalbevexProtocol.Header.OptionGroup, 3, (byte)GalbevexProtocol.Header.GetDgpOld, (byte)num, (byte)num };
                        _sendDgpPacket = true;
                        var response = await base.SendToController(prt);
                        var packets = RetrieveBaseConfig.ParseResponsePacket(response);
                        if (packets.Count == 1)
                        {
                            // Only a single parsed packet is compared. Any other count leaves
                            // _sendDgpPacket true, so the new packet is written.
                            _sendDgpPacket = GalbevexProtocol.GetDataInHex(packets[0]) != GalbevexProtocol.GetDataInHex(packet.ToArray());
                        }

                        if (_sendDgpPacket)
                        {
                            return await base.SendToController(packet);
                        }
                        // When the read-back matches, the controller's own response is returned in
                        // place of a write reply.
                        return response;
                    }
                }
                else
                {
                    return await base.SendToController(packet);
                }
            }

            return null;
        }

        protected override Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            if (TcUtility.IsNACModel(_nodeType))
            {
                return Task.FromResult(ErrorCode.Success);
            }
            return base.SendDeleteConfig(deviceUid);
        }

        protected byte[] PackCommonDgpOptions(DgpData commonOptionsData)
        {
            var data = new List<byte>();

            var num = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            data.Add((byte)num);

            // The model reported by the device overrides the one in the JSON, and the passed-in
            // object is changed as well.
            if (_deviceModel.HasValue && (commonOptionsData.Model != (int)_deviceModel.Value))
            {
                commonOptionsData.Model = (int)_deviceModel.Value;
            }

            // For example, Flags 0x85 has bit 7 set, so _isDgpPolled becomes true.
            _isDgpPolled = ((commonOptionsData.Flags & (1 << 7)) > 0);
            data.Add((byte)commonOptionsData.Flags);
            data.Add((byte)commonOptionsData.Model);
            // The model is written low byte first: 0x0123 gives 0x23 then 0x01.
            data.Add((byte)(commonOptionsData.Model >> 8));
            data.Add((byte)commonOptionsData.Mode);

            // Create packet
            var packet = new List<byte>
            {
                (byte) GalbevexProtocol.Header.GetDgpOld,
                (byte) data.Count
            };
            packet.AddRange(data);

            return packet.ToArray();
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var data = new List<byte>();

            if (configData != null)
            {
                var addCommonData = JsonSerializer.Deserialize<DgpOptionsGroupedData>(configData);
                if (addCommonData != null)
                {
                    var addCommonOptionsData = addCommonData.CommonDgpOptions;
                    if (addCommonOptionsData != null)
                    {
                        var packet = PackCommonDgpOptions(addCommonOptionsData);
                        return Task.FromResult<IList<byte[]>>(new List<byte[]> { packet });
                    }
                }
            }

            // Missing JSON, a null result or absent CommonDgpOptions falls back to the base
            // encoding.
            return base.EncodeConfigDataAsync(configData);
        }
    }
}
