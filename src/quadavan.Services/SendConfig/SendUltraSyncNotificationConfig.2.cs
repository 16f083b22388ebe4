/*
 * Encodes and deletes UltraSync notification records for a controller. Both methods start the body
 * the same way: on UnupC2S1P panels at VersionNo200 or later the header becomes 56 and the body
 * starts directly; otherwise a sub-header and a 7 go first. The body then holds a 7 and the
 * notification number taken from the device uid. Every packet is framed as header, body length
 * byte, then body.
 */
using System.Text.Json;
using quadavan.DataProvider.Entity;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCommon.Helpers.GalbevexConstant.UltraSyncNotification;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{    
    [Config(DeviceType.UltraSyncNotification)]
    internal class SendUltraSyncNotificationConfig : SendBaseConfig
    {        
        public SendUltraSyncNotificationConfig(ICommsConnection commsConnection) : base(commsConnection)
        {            
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var configRecord = JsonSerializer.Deserialize<UltraSyncNotificationData>(configData);
            // The default header is 55. It is replaced by 56 only on the newer panel path.
            var header = (Header)55;
            var data = new List<byte>();
            // The older path puts two extra leading bytes in the body, so its length byte is two
            // higher than the newer path's for the same record.
            if (_nodeType == PanelModel.UnupC2S1P && (_versionNumber >= VersionNo200))
            {
                header = (Header)56;
            }
            else
            {
                data.Add((byte)SubHeader.UltraSyncNotification);
                data.Add(7);
            }
            data.Add(7);

            var notificationNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            data.Add((byte)notificationNo);

            // A single length byte comes before the email, then the user number and report filter
            // follow as 32-bit values.
            var emailLength = configRecord.Email.Length;
            data.Add((byte)emailLength);
            TcUtility.AddString(data, configRecord.Email, emailLength);
            TcUtility.AddInt32(data, configRecord.UserNo);
            TcUtility.AddInt32(data, configRecord.ReportFilter);

            var ret = new List<byte>
            {
                (byte)header,
                (byte)data.Count
            };
            ret.AddRange(data);

            // The whole record goes out as a single packet in a one-element list.
            return Task.FromResult<IList<byte[]>>(new List<byte[]>()
            {
                ret.ToArray()
            });
        }

        protected override async Task<ErrorCode> SendDeleteConfig(string deviceUid)
        {
            var ret = ErrorCode.Ok;
            var header = GalbevexProtocol.GetConfigHeader(UidHelper.GetDeviceType(deviceUid));
            // When no config header is found for the uid's device type, nothing is sent and Ok is
            // returned.
            if (header != 0)
            {
                var data = new List<byte>();
                // On the newer panel path the looked-up header is replaced by 56. The delete body
                // is the same opening as the encoder's, with no email, user or filter fields.
                if (_nodeType == PanelModel.UnupC2S1P && (_versionNumber >= VersionNo200))
                {
                    header = (Header)56;
                }
                else
                {
                    data.Add((byte)SubHeader.UltraSyncNotification);
                    data.Add(7);
                }
                data.Add(7);
                var notificationNo = UidHelper.GetDeviceNumber(deviceUid);
                data.Add((byte)notificationNo);

                var content = new List<byte>
                {
                    (byte)header,
                    (byte)data.Count
                };
                content.AddRange(data);
                ret = await SendPacketToController(content);
            }
                
            return ret;
        }
    }
}
