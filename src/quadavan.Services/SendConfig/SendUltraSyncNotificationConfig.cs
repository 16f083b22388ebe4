/*
 * Builds and deletes notification email destinations on the controller. Both paths choose their
 * framing the same way: a version 200 or later M1250MUMP panel uses the UltraSyncNotification2
 * header with no prefix, and other panels use UltraSyncNotification with a SetEmailDestination
 * subheader and 0x07. Each packet is header, one length byte, then the data.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.UltraSyncNotificationConfig)]
    class SendUltraSyncNotificationConfig : SendBaseConfig
    {
        public SendUltraSyncNotificationConfig(ICommsConnection commsConnection) : base(commsConnection) { }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var notificationData = JsonSerializer.Deserialize<UltraSyncNotificationData>(configData);

            GalbevexProtocol.Header header = GalbevexProtocol.Header.UltraSyncNotification;
            var deviceData = new List<byte>();
            // The else branch's two prefix bytes are counted in the length byte, so the same
            // record is 2 bytes longer on older framing.
            if (_nodeType == PanelModel.M1250MUMP && _versionNumber >= 200)
            {
                header = GalbevexProtocol.Header.UltraSyncNotification2;
            }
            else
            {
                deviceData.Add((int)GalbevexProtocol.SubHeader.SetEmailDestination);
                deviceData.Add(0x07);
            }

            deviceData.Add((byte)7);

            var deviceNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            deviceData.Add((byte)deviceNo);

            // The email length is written as a single byte taken from the string's character
            // count, followed by the email, the user number and the report filter as 32-bit
            // values.
            int length = notificationData.Email.Length;
            deviceData.Add((byte)length);
            TcUtility.AddString(deviceData, notificationData.Email, length);
            TcUtility.AddInt32(deviceData, notificationData.UserNo);
            TcUtility.AddInt32(deviceData, notificationData.ReportFilter);

            var packetData = new List<byte>() { (byte)header, (byte)deviceData.Count };
            packetData.AddRange(deviceData);

            return Task.FromResult<IList<byte[]>>(new List<byte[]>() { packetData.ToArray() });
        }

        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            ErrorCode erc = ErrorCode.NoError;
            var header = GalbevexProtocol.GetConfigHeader(UidHelper.GetDeviceType(deviceUid));
            // A device type with no config header sends nothing and returns NoError.
            if (header != GalbevexProtocol.Header.NoHeader)
            {
                var deviceData = new List<byte>();
                if (_nodeType == PanelModel.M1250MUMP && _versionNumber >= 200)
                {
                    header = GalbevexProtocol.Header.UltraSyncNotification2;
                }
                else
                {
                    deviceData.Add((int)GalbevexProtocol.SubHeader.SetEmailDestination);
                    deviceData.Add(0x07);
                }

                // A delete carries only the 7 marker and the device number, so its length byte is
                // 2 on the newer framing and 4 on the older one.
                deviceData.Add((byte)7);

                var deviceNo = UidHelper.GetDeviceNumber(deviceUid);
                deviceData.Add((byte)deviceNo);

                var packetData = new List<byte>() { (byte)header, (byte)deviceData.Count };
                packetData.AddRange(deviceData);

                erc = await SendPacketToController(packetData);
            }

            return erc;
        }
    }
}
