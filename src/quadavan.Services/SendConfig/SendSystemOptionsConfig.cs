using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.Services.RetrieveConfig;
using static quadavan.ServiceCore.Shared.TecomProtocol;

namespace quadavan.Services.SendConfig
{
    /// <summary>
    /// Service that sends configuration for panel's system options.
    /// </summary>
    [Config(DeviceType.PANEL_CONFIG)]
    internal class SendSystemOptionsConfig : SendPanelCommonConfig
    {
        public SendSystemOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> PayloadToController = new();

            // Deserialize returns null for the JSON literal null, and the first field access then
            // throws.
            SystemOptionsData systemOptions = JsonSerializer.Deserialize<SystemOptionsData>(configData);

            // Filter Low, Filter Out
            PayloadToController.Add((byte)systemOptions.FilmLow);
            // Word values are written low byte first.
            PayloadToController.Add((byte)(systemOptions.FilmLow >> 8));
            PayloadToController.Add((byte)systemOptions.FilmOut);
            PayloadToController.Add((byte)(systemOptions.FilmOut >> 8));

            // Test Mode, Output Controller, !!!Start reserved 2 bytes
            PayloadToController.Add(systemOptions.TestMode);
            PayloadToController.Add(systemOptions.OutputController);
            PayloadToController.Add(0x00);
            PayloadToController.Add(0x00);

            //AlarmPrefixDigits   // not supported on V2.0.0
            int AlarmPrefixDigits = _nodeType is PanelModel.DC3200V2 && _versionNumber >= 0xC8 ? 0x00 : systemOptions.AlarmPrefixDigits;

            PayloadToController.Add((byte)(AlarmPrefixDigits));

            // Sitecode, !!!Start reserved 3 bytes
            AddSiteCode(PayloadToController, systemOptions.SiteCodeA);
            AddSiteCode(PayloadToController, systemOptions.SiteCodeB);
            PayloadToController.Add(0x00);
            PayloadToController.Add(0x00);
            PayloadToController.Add(0x00);

            // System options flag bits
            PayloadToController.Add((byte)(systemOptions.SysOptFlags));
            // Only the low 24 bits of SysOptFlags are sent.
            PayloadToController.Add((byte)(systemOptions.SysOptFlags >> 8));
            PayloadToController.Add((byte)(systemOptions.SysOptFlags >> 16));

            // Card offset value 
            AddCardOffset(PayloadToController, systemOptions.CardOffsetA);
            AddCardOffset(PayloadToController, systemOptions.CardOffsetB);

            // Area. Area is both byte and word in CFGbyt/CFGwrd respectively and they share same memory. 
            if (systemOptions.Area > 0)
            {
                PayloadToController.Add(systemOptions.Area);
                PayloadToController.Add(0x00);
            }
            else
            {
                PayloadToController.Add(0x00);
                PayloadToController.Add(systemOptions.AreaGroup);
            }

            // LCD Rotate Speed and Timebefore Rotate send together as byte, in common AreaGrpFlag == LCDROTTIME
            int timeBeforeRotate = systemOptions.TimeBeforeRotate + (systemOptions.LCDRotateSpeed << 4);

            PayloadToController.Add((byte)(timeBeforeRotate));

            // User Offset (1-99)
            PayloadToController.Add((byte)systemOptions.UserOffset);
            PayloadToController.Add((byte)(systemOptions.UserOffset >> 8));

            // EOL Resistor
            PayloadToController.Add(systemOptions.EOLResistor);

            // AreaOrder and Contribution level, no longer used , but is reserved
            PayloadToController.Add(0x00);

            // Area search time zone
            PayloadToController.Add(systemOptions.Area_Search_TZ);

            // Card learn RAS number
            PayloadToController.Add(systemOptions.CardLearnRasNo);

            // Number of days to decrement the test days counter during an ACTIVE TZ.
            PayloadToController.Add(systemOptions.DecrementTestDaysDuringTZ);

            // Event Text, Siren settings
            TcUtility.AddString(PayloadToController, systemOptions.EventText, 16);
            PayloadToController.Add(systemOptions.ExternalSirenMode);
            PayloadToController.Add(systemOptions.InternalSirenMode);

            // Added variable -- bytSystemTimezoneID_low bytSystemTimezoneID_high   
            int TimezoneId = _commsConnection.GetConnectionInfo().LocationTimezoneId;
            PayloadToController.Add((byte)TimezoneId);
            PayloadToController.Add((byte)(TimezoneId >> 8));

            // BatteryChargeLimit.Value throws when the limit is null, so these panels need it set.
            // Other models get a payload two bytes shorter.
            if (_nodeType == PanelModel.DC3200V2 && _versionNumber >= 200)
            {
                PayloadToController.Add(systemOptions.BatteryChargeLimit.Value);
                PayloadToController.Add(0x00); // Reserved (must be 0)
            }

            List<byte> packet = new List<byte>();
            Header header = GetConfigHeader(_deviceType);

            packet.Add((byte)header);
            // The length byte holds the payload count, so the payload must stay at or below 255
            // bytes.
            packet.Add((byte)PayloadToController.Count);
            packet.AddRange(PayloadToController);

            return Task.FromResult<IList<byte[]>>(new List<byte[]> { packet.ToArray() });
        }
        /// <summary>
        /// Writes the BCD bytes from ConvertStrToBCD, then one byte with the string length, or 0
        /// when the site code is null.
        /// </summary>
        public static void AddSiteCode(List<byte> payload, string siteCode)
        {
            List<byte> bcd = TcUtility.ConvertStrToBCD(siteCode, 10, true);

            payload.AddRange(bcd);

            if (siteCode != null)
            {
                payload.Add((byte)siteCode.Length);
            }
            else
            {
                payload.Add(0x00);
            }
        }

        /// <summary>
        /// Add Card Offset to payload.
        /// </summary>
        /// <param name="payload">Data payloald to send to controller.</param>
        /// <param name="cardOffset">Card offset configuration from UMS+..</param>
        private void AddCardOffset(List<byte> payload, short cardOffset)
        {
            cardOffset = 0;

            payload.Add((byte)cardOffset);
            payload.Add((byte)(cardOffset >> 8));
        }
    }
}
