/*
 * Encodes an assigned RAS record from JSON into a single NAC packet. The record holds the device
 * number, bus format, 16-bit model, options, an Aperio byte and the 30-character device name.
 * DoNacPacket wraps it for the parent DGP.
 */
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCommon;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.NacAssignedRas)]
    internal class SendNacAssignedRasConfig : SendNacSubHeaderConfig
    {
        public SendNacAssignedRasConfig(ICommsConnection commsConnection)
           : base(commsConnection)
        {
            _subHeader = SubHeader.PACKET_ID_ASSIGNED_RAS_DATA;
        }

        #region Protected Methods
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var payload = new List<byte>();
            var data = JsonSerializer.Deserialize<NacAssignedRasData>(configData);
            var deviceNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            payload.Add((byte)deviceNo);
            payload.Add(data.BusFormat);
            payload.AddUInt16(data.DeviceModel);
            payload.Add(data.Options);
            // A null AperioEAC is sent as 0, which keeps the record layout fixed; any value is
            // cast straight to a single byte.
            payload.Add((byte)(data.AperioEAC ?? 0));
            payload.AddString(GetDeviceName(), 30);
            var dgpNo = UidHelper.GetParentNumber(_msg.DeviceUid);
            var packet = DoNacPacket(payload, dgpNo);
            return Task.FromResult((IList<byte[]>)new List<byte[]> { packet.ToArray() });
        }
        #endregion
    }
}
