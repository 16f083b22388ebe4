/*
 * Handles the custom RAS message device type: requests are sent with the custom RAS message
 * header, and each reply's 16-byte text field, read from offset 2, is serialized to JSON as
 * CustomRasDisplayData.
 */
using static quadavan.ServiceCore.Shared.TecomProtocol;
using System.Text.Json;

using quadavan.Configurations;
using quadavan.EntityFrameworkCore.Repositories;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.DEVICE_TYPE_CUSTOM_RAS_MESSAGE)]
    internal class RetrieveCustomRasDisplayConfig : RetrieveCommonSingleConfig
    {
        public RetrieveCustomRasDisplayConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.HEADER_CUSTOM_RAS_MESSAGE;
        }

        protected override string DecodePacket(byte[] packet)
        {
            int offset = 2;

            var data = new CustomRasDisplayData()
            {
                Text = TcUtility.GetName(packet, offset, 16)
            };

            var jsonResult = JsonSerializer.Serialize(data);

            return jsonResult;
        }
    }
}
