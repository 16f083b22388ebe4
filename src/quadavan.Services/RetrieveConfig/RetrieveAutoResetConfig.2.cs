/*
 * Turns a successful auto-reset configuration reply into JSON. It reads two single-byte fields
 * from the packet, shifts the alarm group from zero-based to one-based, and serializes the
 * resulting AutoResetData; the constructor records the auto-reset success header for the base
 * class.
 */
using System.Linq;
using System.Text.Json;
using quadavan.PanelServices;
using quadavan.PanelServices.Helpers;
using quadavan.Services;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute(DeviceType.AutoReset)]
    class RetrieveAutoResetConfig : RetrieveCommonSingleConfig
    {
        public RetrieveAutoResetConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.Retrieve_Configuration_Succeeded_AutoReset;
        }

        protected override string DecodePacket(byte[] packet)
        {
            int index = 2;

            // Both fields come from consecutive reads through the shared ref index, so their order
            // here fixes which byte fills which field.
            var data = new AutoResetData
            {
                AutoResetTime = TcUtility.GetByte(packet, ref index),
                AlarmGroup = TcUtility.GetByte(packet, ref index)
            };

            // 255 is passed through unchanged while any other raw value is shifted, so raw 0
            // becomes 1 and raw 255 stays 255.
            if (data.AlarmGroup != 255)
            {
                data.AlarmGroup += 1; // index starts from 0
            }

            return JsonSerializer.Serialize(data);
        }
    }
}
