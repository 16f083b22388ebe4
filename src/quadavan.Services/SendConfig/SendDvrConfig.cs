/*
 * Turns a DVR device's JSON config into one DVRDefine packet. The packet is a header byte and a
 * body length byte, followed by the device number, flags, internal IP, external address, both
 * ports, user name and password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Common;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.DVR)]
    class SendDvrConfig : SendBaseConfig
    {
        public SendDvrConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> body = new();
            // configData is deserialized without a null check, so it must hold a DvrData object
            // before its fields are read.
            var dvrData = JsonSerializer.Deserialize<DvrData>(configData);
            var deviceNr = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            body.Add((byte)deviceNr);
            body.Add(dvrData.Flags);
            TcUtility.AddIPAddress(body, dvrData.InternalIp);
            TcUtility.AddString(body, dvrData.ExternalIp, 32);
            // Ports are written low byte first, so 8080 (0x1F90) becomes 0x90 then 0x1F.
            body.Add((byte)dvrData.InternalPort);
            body.Add((byte)(dvrData.InternalPort >> 8));
            body.Add((byte)dvrData.ExternalPort);
            body.Add((byte)(dvrData.ExternalPort >> 8));
            TcUtility.AddString(body, dvrData.UserName, 32);
            TcUtility.AddString(body, dvrData.Password, 32);
            // The length byte is the body count cast to byte, so only its low 8 bits are kept.
            List<byte> pkt = new()
            {
                (byte)GalbevexProtocol.Header.DVRDefine,
                (byte)(body.Count)
            };
            pkt.AddRange(body);
            return Task.FromResult<IList<byte[]>>([pkt.ToArray()]);
        }
    }
}
