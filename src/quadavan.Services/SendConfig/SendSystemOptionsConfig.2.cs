/*
 * Turns system-options JSON into one fixed-layout configuration frame: [config header, payload
 * length, payload]. Multi-byte numbers are written low byte first. The site codes are packed as
 * BCD followed by their length. The payload also carries the connection's location time zone id.
 * NeoNET panels at version 200 or above get a zeroed alarm prefix and an extra battery-limit
 * field. Fields such as console relay mode, card digits and card offsets always go out as zeros.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;
using System.Text.Json;


namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.SYSTEM_OPTIONS)]
    class SendSystemOptionsConfig : SendPanelCommonConfig
    {
        public SendSystemOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override async Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> payload = new List<byte>();

            var data = JsonSerializer.Deserialize<SystemOptionsData>(configData);
            // Low byte first. For example, FilmLow 300 gives 0x2C then 0x01.
            payload.Add((byte)data.FilmLow);
            payload.Add((byte)(data.FilmLow >> 8));
            payload.Add((byte)data.FilmOut);
            payload.Add((byte)(data.FilmOut >> 8));
            payload.Add(data.TestMode);
            payload.Add(data.OutputController);
            payload.Add(0); //console relay mode does not apply
            payload.Add(0);
            // Zeroed only on NeoNET from version 200. Other models send the configured digit
            // count.
            int alarmPrefix = (_nodeType == PanelModel.NeoNET && _versionNumber >= 200) ?
                                0 : data.AlarmPrefixDigits; // Alarm prefix no longer applies.
            payload.Add((byte)alarmPrefix);
            AddSiteCode(payload, data.SiteCodeA);
            AddSiteCode(payload, data.SiteCodeB);
            payload.Add(0); // card digits
            payload.Add(0); // leading 0
            payload.Add(0); //card former 
            // Only the low three bytes of SysOptFlags are sent.
            payload.Add((byte)data.SysOptFlags);
            payload.Add((byte)(data.SysOptFlags >> 8));
            payload.Add((byte)(data.SysOptFlags >> 16));
            AddCardOffset(payload, data.CardOffsetA);
            AddCardOffset(payload, data.CardOffsetB);
            // Area and area group share two bytes, and only one is non-zero. Area 3 gives [3, 0].
            // Area 0 with group 2 gives [0, 2].
            if (data.Area > 0)
            {
                payload.Add(data.Area);
                payload.Add(0);
            }
            else
            {
                payload.Add(0);
                payload.Add(data.AreaGroup);
            }

            // Rotate time goes in the low nibble and LCD speed in the high nibble. For example, 5
            // and 3 give 0x35. Values above 15 spill into the other nibble and are cut to one
            // byte.
            int tbrAndLCD = data.TimeBeforeRotate + (data.LCDRotateSpeed << 4);
            payload.Add((byte)tbrAndLCD);
            payload.Add((byte)data.UserOffset);
            payload.Add((byte)(data.UserOffset >> 8));
            payload.Add(data.EOLResistor);
            payload.Add(0); //reserved
            payload.Add(data.Area_Search_TZ);
            payload.Add(data.CardLearnRasNo);
            payload.Add(data.DecrementTestDaysDuringTZ);
            // The event text always takes 16 bytes.
            TcUtility.AddString(payload, data.EventText, 16);

            payload.Add(data.ExternalSirenMode);
            payload.Add(data.InternalSirenMode);

            int timezone = _commsConnection.GetConnectionInfo().LocationTimezoneId;
            payload.Add((byte)timezone);
            payload.Add((byte)(timezone >> 8));
            // add neo specific options
            if (_nodeType == PanelModel.NeoNET && _versionNumber >= 200)
            {
                // On these models BatteryChargeLimit must have a value, because .Value throws
                // InvalidOperationException on null.
                int limit = data.BatteryChargeLimit.Value;
                payload.Add((byte)limit);
                payload.Add(0);
            }

            var packetPayload = new List<byte>();
            var header = GalbevexProtocol.GetConfigHeader(_deviceType);
            packetPayload.Add((byte)header);
            // The payload must stay under 256 bytes, because the length is sent as a single byte.
            packetPayload.Add((byte)payload.Count);
            packetPayload.AddRange(payload);

            return new List<byte[]> { packetPayload.ToArray() };
        }

        /// <summary>
        /// Appends the BCD form of the site code, then its character count. A null site code writes
        /// a zero length.
        /// </summary>
        public static void AddSiteCode(List<byte> payload, string siteCode)
        {
            var bcd = TcUtility.ConvertStrToBCD(siteCode, 10, true);
            payload.AddRange(bcd);

            if (siteCode != null)
            {
                payload.Add((byte)siteCode.Length);
            }
            else
            {
                payload.Add(0);
            }
        }

        private void AddCardOffset(List<byte> payload, short cardOffset)
        {
            cardOffset = 0; // Not applicable to NEO and NET5. // For SP you can configure it.
            // Two zero bytes are always written, whatever offset is passed.
            payload.Add((byte)cardOffset);
            payload.Add((byte)(cardOffset >> 8));
        }
    }
}
