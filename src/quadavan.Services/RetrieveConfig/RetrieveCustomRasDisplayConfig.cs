/*
 * Turns a custom RAS display record into JSON for the single-record retrieval base class, using
 * the CommandC header set in the constructor; DecodePacket reads the display text from the packet
 * and serializes it.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.RetrieveConfig
{
    [ConfigAttribute(DeviceType.CustomRasDisplay)]
    class RetrieveCustomRasDisplayConfig : RetrieveCommonSingleConfig
    {
        public RetrieveCustomRasDisplayConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.CommandC;
        }

        /// <summary>
        /// The display text is 16 bytes starting at byte 2.
        /// </summary>
        protected override string DecodePacket(byte[] packet)
        {
            int offset = 2;
            var customRasDisplayData = new CustomRasDisplayData();
            customRasDisplayData.Text = TcUtility.GetName(packet, offset, 16);
            // Only Text is set, so the JSON holds the display text and CustomRasDisplayData's
            // defaults.
            return JsonSerializer.Serialize(customRasDisplayData);
        }
    }
}
