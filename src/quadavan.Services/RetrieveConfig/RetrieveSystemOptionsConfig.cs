/*
 * Decodes the panel's system options record into JSON. The layout depends on the packet length:
 * the shortest form holds the core options, and longer replies add fields in stages. When the
 * longest stages supply a 16-bit timezone, `StoreRecord` also pushes that timezone to the data
 * service after the base store.
 */
using System.Text.Json;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.SystemOptions)]
    internal class RetrieveSystemOptionsConfig : RetrieveCommonSingleConfig
    {
        /// <summary>
        /// -1 marks "no timezone decoded"; the constructor replaces the initial 0 with that value.
        /// </summary>
        private int _locationTimezone = 0;

        public RetrieveSystemOptionsConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = GalbevexProtocol.Header.RetrieveSystemOptions;
            _locationTimezone = -1;
        }

        protected override async Task StoreRecord(byte[] packet, int recordNo)
        {
            await base.StoreRecord(packet, recordNo);
            // The update runs only when `DecodePacket` has assigned a timezone, which happens only
            // for packets longer than 59 bytes.
            if (_locationTimezone != -1)
                await DataServiceClient.UpdatePanelTimezoneAsync(_controllerData.Id, _locationTimezone);
        }

        protected override string DecodePacket(byte[] packet)
        {
            // FilmLow takes indices 2–3, FilmOut 4–5, TestMode 6 and OutputController 7.
            int offset = 2;
            var options = new SystemOptionsData
            {
                FilmLow = TcUtility.GetUInt16(packet, ref offset),
                FilmOut = TcUtility.GetUInt16(packet, ref offset),
                TestMode = TcUtility.GetByte(packet, ref offset),
                OutputController = TcUtility.GetByte(packet, ref offset)
            };
            // Skips indices 8 and 9, so AlarmPrefixDigits comes from index 10.
            offset += 2;
            options.AlarmPrefixDigits = TcUtility.GetByte(packet, ref offset);
            options.SiteCodeA = TcUtility.GetBCDPin(packet, ref offset);
            options.SiteCodeB = TcUtility.GetBCDPin(packet, ref offset);
            offset += 3;
            // Reads four bytes without advancing and keeps the low 24 bits; the next line advances
            // by only those three bytes.
            options.SysOptFlags = TcUtility.GetUInt32(packet, offset) & 0xFFFFFF;
            offset += 3;
            options.CardOffsetA = TcUtility.GetInt16(packet, ref offset);
            options.CardOffsetB = TcUtility.GetInt16(packet, ref offset);
            ushort areaNo = TcUtility.GetUInt16(packet, ref offset);

            // A non-zero low byte is an area number; otherwise the high byte is an area group,
            // e.g. 0x0205 gives Area 5 and 0x0300 gives AreaGroup 3.
            if ((areaNo & 0xFF) > 0)
                options.Area = (byte)(areaNo & 0xFF);
            else
                options.AreaGroup = (byte)((areaNo >> 8) & 0xFF);

            // One byte holds two 4-bit values, e.g. 0x3A gives TimeBeforeRotate 10 and
            // LCDRotateSpeed 3.
            byte bits = TcUtility.GetByte(packet, ref offset);
            options.TimeBeforeRotate = (byte)(bits & 0xF);
            options.LCDRotateSpeed = (byte)((bits >> 4) & 0xF);
            options.UserOffset = TcUtility.GetInt16(packet, ref offset);

            // Fields below exist only in longer replies; shorter packets leave them at their
            // defaults.
            if (packet.Length > 38)
            {
                options.EOLResistor = TcUtility.GetByte(packet, ref offset);
                options.TZ = TcUtility.GetByte(packet, ref offset);
                options.Area_Search_TZ = TcUtility.GetByte(packet, ref offset);
                options.CardLearnRasNo = TcUtility.GetByte(packet, ref offset);
                options.DecrementTestDaysDuringTZ = TcUtility.GetByte(packet, ref offset);
                // EventText is a fixed 16-byte field, so the offset advances by 16 whatever the
                // text length.
                options.EventText = TcUtility.GetName(packet, offset, 16);
                offset += 16;
                if (packet.Length > 59)
                {
                    options.ExternalSirenMode = TcUtility.GetByte(packet, ref offset);
                    options.InternalSirenMode = TcUtility.GetByte(packet, ref offset);
                    // TZ is read again here as 16 bits, replacing the one-byte value read above,
                    // and only this wider value reaches `_locationTimezone`.
                    options.TZ = TcUtility.GetUInt16(packet, ref offset);
                    _locationTimezone = options.TZ;
                    if (packet.Length > 63)
                        options.BatteryChargeLimit = TcUtility.GetByte(packet, ref offset);
                }
            }

            return JsonSerializer.Serialize(options);
        }
    }
}
