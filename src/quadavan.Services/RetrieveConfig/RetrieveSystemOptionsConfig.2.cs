/*
 * Decodes the system configuration response into SystemOptionsData JSON. After the base store, it
 * sends the panel's location timezone to the data service. Fields depend on packet length: the
 * core block is always read, five ITU fields and a 16-byte event text need more than 38 bytes,
 * siren modes and the timezone need more than 59, and the battery charge limit needs more than 63.
 * _locationTimezone links DecodePacket to StoreRecord; -1 means no timezone was decoded.
 */
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Api;

namespace quadavan.Services.RetrieveConfig
{
    /// <summary>
    /// Retrieve system options configuration
    /// </summary>
    [Config(DeviceType.SystemOptions)]
    internal class RetrieveSystemOptionsConfig : RetrieveCommonSingleConfig
    {
        /// <summary>
        /// -1 means no timezone has been read, so StoreRecord skips the data-service update.
        /// </summary>
        private int _locationTimezone;
        public RetrieveSystemOptionsConfig(ICommsConnection commsConnection)
            : base(commsConnection)
        {
            _header = Header.SystemConfig;
            _locationTimezone = -1;
        }

        protected override async Task StoreRecord(byte[] packet, int recordNo)
        {
            // The configuration is stored first; the timezone is sent only afterwards, and only
            // when one was decoded.
            await base.StoreRecord(packet, recordNo);
            
            if (_locationTimezone != -1)
            {
                await DataServiceClient.UpdatePanelTimezoneAsync(_controllerData.Id, _locationTimezone);
            }
        }

        protected override string DecodePacket(byte[] packet)
        {
            var opIndex = 2;
            var data = new SystemOptionsData
            {
                FilmLow = TcUtility.GetUInt16(packet, ref opIndex),
                FilmOut = TcUtility.GetUInt16(packet, ref opIndex),
                TestMode = TcUtility.GetByte(packet, ref opIndex),
                OutputController = TcUtility.GetByte(packet, ref opIndex)
            };

            // skip num stored events (2 bytes)
            opIndex += 2;

            data.AlarmPrefixDigits = TcUtility.GetByte(packet, ref opIndex);
            // Both site codes are read as BCD-coded PINs, and each read advances the index.
            data.SiteCodeA = TcUtility.GetBCDPin(packet, ref opIndex);
            data.SiteCodeB = TcUtility.GetBCDPin(packet, ref opIndex);

            //skip Pin length and offset
            opIndex += 3;

            // Reads four bytes without advancing and keeps the low 24 bits, because the flags
            // field is three bytes; the next line skips those three bytes.
            data.SysOptFlags = TcUtility.GetUInt32(packet, opIndex) & 0xFFFFFF;

            // skip sysopt and area timezone
            opIndex += 3;

            data.CardOffsetA = TcUtility.GetInt16(packet, ref opIndex);
            data.CardOffsetB = TcUtility.GetInt16(packet, ref opIndex);

            // mixed area and group - first (lobyte) is area filter, next (hi byte) is group filter
            var areaGroup = TcUtility.GetUInt16(packet, ref opIndex);
            // A non-zero low byte sets Area and leaves AreaGroup unset. For example, 0x0302 gives
            // Area 2, and 0x0300 gives AreaGroup 3.
            if ((areaGroup & 0xFF) > 0)
            {
                data.Area = (byte)(areaGroup & 0xFF);
            }
            else
            {
                data.AreaGroup = (byte)((areaGroup >> 8) & 0xFF);
            }

            //more lcd settings
            var lcd = TcUtility.GetByte(packet, ref opIndex);
            // The low nibble is the time before rotate and the high nibble is the rotate speed, so
            // 0x5A gives 10 and 5.
            data.TimeBeforeRotate = (byte)(lcd & 0x0F);
            data.LCDRotateSpeed = (byte)((lcd >> 4) & 0x0F);
            data.UserOffset = TcUtility.GetInt16(packet, ref opIndex);

            //anything up to here also gets stored into EC memory

            //just for ITU
            if (packet.Length > 38)
            {
                // Needs more than 38 bytes; GetName does not advance the index, hence the manual
                // step of 16.
                data.EOLResistor = TcUtility.GetByte(packet, ref opIndex);
                data.TZ = TcUtility.GetByte(packet, ref opIndex);
                data.Area_Search_TZ = TcUtility.GetByte(packet, ref opIndex);
                data.CardLearnRasNo = TcUtility.GetByte(packet, ref opIndex);
                data.DecrementTestDaysDuringTZ = TcUtility.GetByte(packet, ref opIndex);
                data.EventText = TcUtility.GetName(packet, opIndex, 16);
                opIndex += 16;
            }

            // parse the following if packet length is valid (84 commercial/ 71 lite)
            if (packet.Length > 59)
            {
                // Needs more than 59 bytes. Here TZ is read again as a 16-bit value, overwriting
                // the single byte read above, and it becomes the timezone sent to the data
                // service.
                data.ExternalSirenMode = TcUtility.GetByte(packet, ref opIndex);
                data.InternalSirenMode = TcUtility.GetByte(packet, ref opIndex);
                data.TZ = TcUtility.GetUInt16(packet, ref opIndex);
                _locationTimezone = data.TZ;

                // The battery charge limit is read only when the packet has more than 63 bytes.
                if (packet.Length > 63)
                {
                    data.BatteryChargeLimit = TcUtility.GetByte(packet, ref opIndex);
                }
            }

            return JsonSerializer.Serialize(data);
        }
    }
}
