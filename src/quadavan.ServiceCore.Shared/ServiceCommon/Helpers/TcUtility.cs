/*
 * Static helpers that translate between panel wire packets and application values, plus a few
 * formatting, validation and grouping utilities. Readers take a byte array and an offset, most of
 * them little-endian and tolerant of short buffers, and the ref overloads advance the offset only
 * past the bytes they consume. Writers append to a List<byte> payload in the matching layout, so a
 * read and its paired write must use the same width and byte order. Two lazily built static colour
 * tables are shared by all callers. Update-status device actions are built in two passes: bucket
 * the uids by device family, then merge consecutive device numbers into ranges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Abp.Extensions;
using quadavan.ServiceCommon.Shared;

namespace quadavan.ServiceCommon.Helpers
{
    /// <summary>
    /// Holds no instance state, and every member is static; the only shared state is the two colour
    /// dictionaries filled on first use.
    /// </summary>
    public class TcUtility
    {
        public static (string, int) ExtractSerialAndPath(string data)
        {
            // Surrounding double quotes are removed before splitting, so "\"ABC123:3\"" yields
            // ("ABC123", 3).
            string[] eventData = data.Trim('"').Split(':');
            string devSerialNo = "";
            int path = 0;

            // Any other number of colon-separated parts returns ("", 0); a non-numeric path part
            // makes Convert.ToInt32 throw FormatException.
            if (eventData.Length == 2)
            {
                devSerialNo = eventData[0];
                path = Convert.ToInt32(eventData[1]);
            }

            return (devSerialNo, path);
        }

        public static bool IsValidSerialNumber(string sn)
        {
            // Only the length is checked: any 12-character string passes, whatever its characters.
            return !string.IsNullOrEmpty(sn) && sn.Length == 12;
        }
        
        public static bool IsNacSerialNumber(string serialNo)
        {
            // NAC serial number starts with 291、287 or 267
            return !string.IsNullOrEmpty(serialNo) && (serialNo.StartsWith("267") || serialNo.StartsWith("287") || serialNo.StartsWith("291"));
        }
        
        public static bool IsTS1067NacSerialNumber(string serialNo)
        {
            // TS1067-NAC serial number starts with "291"
            return !string.IsNullOrEmpty(serialNo) && serialNo.StartsWith("291");
        }

        public static (int, int) ExtractIdAndPath(string data)
        {
            // Same parsing as ExtractSerialAndPath, but both parts must be integers: "\"7:2\""
            // gives (7, 2), and a single part gives (0, 0).
            string[] eventData = data.Trim('"').Split(':');
            int id = 0;
            int path = 0;

            if (eventData.Length == 2)
            {
                id = Convert.ToInt32(eventData[0]);
                path = Convert.ToInt32(eventData[1]);
            }

            return (id, path);
        }

        public static bool IsRasRange(int item)
        {
            // Bounds are inclusive: 1, 16, 65 and 80 match, while 0, 17 and 64 do not.
            return (item >= 1 && item <= 16) || (item >= 65 && item <= 80);
        }

        public static bool IsSoftTimezoneRange(int item)
        {
            // Inclusive 25..41; these values never overlap IsTimezoneRange, which covers 0..24 and
            // 42..63.
            return item >= 25 && item <= 41; 
        }

        public static bool IsTimezoneRange(int item)
        {
            return (item >= 0 && item <= 24) || ((item >= 42) && (item <= 63)); 
        }

        public static byte GetByte(byte[] packet, ref int offset, byte defaultValue = 0)
        {
            // The offset moves only when a byte is actually read, so past the end the caller gets
            // defaultValue and an unchanged offset.
            if (packet.Length > offset)
            {
                return packet[offset++];
            }
            return defaultValue;
        }

        public static long SecondsToTicks(int seconds)
        {
            // One tick is 100 ns, so 1 second is 10,000,000 ticks; the 1000L factor forces long
            // arithmetic, so 300 seconds gives 3,000,000,000 without int overflow.
            return seconds * 1000L * 10000L;
        }

        public static int TicksToMsec(long ticks)
        {
            // 10,000 ticks per millisecond; the remainder is dropped, so 19,999 ticks gives 1.
            return (int)(ticks / 10000L);
        }

        /// <summary>
        /// Unlike the ref overload this also accepts a null packet; offset is a copy, so the
        /// caller's position never changes.
        /// </summary>
        public static byte GetByte(byte[] packet, int offset, byte defaultValue = 0)
        {
            if (packet != null && packet.Length > offset)
            {
                return packet[offset++];
            }
            return defaultValue;
        }

        /// <summary>
        /// Little-endian: bytes 0x34, 0x12 give 0x1234 and advance the offset by 2.
        /// </summary>
        public static ushort GetUInt16(byte[] packet, ref int offset)
        {
            ushort result = 0;
            
            if (packet.Length > offset)
            {
                result = packet[offset++];

                // With only one byte left the result is that byte alone and the offset advances by
                // 1.
                if (packet.Length > offset)
                {
                    result += (ushort)(packet[offset] << 8);

                    offset++;
                }
            }
            
            return result;
        }

        /// <summary>
        /// Same layout as GetUInt16 but the result is signed, so bytes 0xFF, 0xFF read as -1.
        /// </summary>
        public static short GetInt16(byte[] packet, ref int offset)
        {
            short result = 0;
            
            if (packet.Length > offset)
            {
                result = (short)packet[offset++];

                if (packet.Length > offset)
                {
                    result += (short)(packet[offset] << 8);

                    offset++;
                }
            }
            
            return result;
        }

        public static ushort GetUInt16(byte[] packet, int offset)
        {
            // Passes a copy of offset, so the caller's position is left as it was.
            return TcUtility.GetUInt16(packet, ref offset);
        }

        /// <summary>
        /// Three little-endian bytes: 0x01, 0x02, 0x03 give 0x030201; missing trailing bytes count
        /// as zero and are not consumed.
        /// </summary>
        public static int GetUInt24(byte[] packet, ref int offset)
        {
            uint result = 0;

            if (packet.Length > offset)
            {
                result = packet[offset++];

                if (packet.Length > offset)
                {
                    result += (uint)packet[offset++] << 8;

                    if (packet.Length > offset)
                    {
                        result += (uint)packet[offset++] << 16;
                    }
                }
            }

            return (int)result;
        }

        /// <summary>
        /// Offset is not advanced; bytes past the end count as zero, so a 2-byte tail 0x10, 0x00
        /// reads as 16.
        /// </summary>
        public static uint GetUInt32(byte[] packet, int offset)
        {
            uint result = 0;

            for (int i = 0; i < 4; i++)
            {
                if (packet.Length > offset + i)
                {
                    result += (uint)packet[offset + i] << (8 * i);
                }
            }

            return result;
        }

        /// <summary>
        /// Mixed layout: the first byte is bits 24-31, the second bits 16-23, and the last two form
        /// a little-endian 16-bit value; bytes 01 02 34 12 give 0x01021234.
        /// </summary>
        public static uint GetUInt32NacDevice(byte[] packet, int offset)
        {
            uint result = 0;
            // All four bytes must be present, otherwise the result is 0.
            if (packet.Length > offset + 3)
            {
                var b1 = GetByte(packet, offset);
                var b2 = GetByte(packet, offset + 1);
                result = (uint)(GetUInt16(packet, offset + 2) | (b1 << 24) | (b2 << 16));
            }

            return result;
        }

        /// <summary>
        /// Writes the same layout GetUInt32NacDevice reads, so a round trip returns the value
        /// written.
        /// </summary>
        public static void AddNacDevice(List<byte> payload, int value)
        {
            // When the top byte is 0x03 and the low 16 bits are zero, bit 0 is set before writing,
            // so 0x03050000 goes out as 0x03050001.
            if ((value >> 24) == 0x03 && ((value & 0xFFFF) == 0))
            {
                value |= 0x0001;
            }

            payload.Add((byte)(value >> 24));
            payload.Add((byte)(value >> 16));
            AddUInt16(payload, (ushort)value);
        }

        /// <summary>
        /// Signed counterpart of GetUInt32: bytes FF FF FF FF give -1; missing bytes are zero and
        /// the offset is not moved.
        /// </summary>
        public static int GetInt(byte[] packet, int offset)
        {
            int result = 0;

            for (int i = 0; i < 4; i++)
            {
                if (packet.Length > offset + i)
                {
                    result += packet[offset + i] << (8 * i);
                }
            }

            return result;
        }

        public static string GetName(byte[] packet, int offset, int maxLength)
        {
            string result = String.Empty;

            if (packet.Length > offset)
            {
                // Reads at most maxLength bytes and never past the buffer end.
                int len = Math.Min(packet.Length - offset, maxLength);
                // The text stops at the first NUL byte, so a zero-padded fixed field decodes to
                // its content; surrounding spaces are then trimmed.
                result = Encoding.UTF8.GetString(packet, offset, len).Split('\0')
                    .ElementAt(0);
            }

            return result.Trim();
        }

        public static bool IsTimezoneSegmentEmpty(TimezoneSegment segment)
        {
            // A segment counts as empty only when it has no days, no holiday types, and a start
            // time equal to its end time.
            return segment.SegmentDays == 0 && segment.HolidayTypes == 0 && segment.StartHour == segment.EndHour && segment.StartMinute == segment.EndMinute;
        }

        /// <summary>
        /// Writes exactly maxLength bytes: longer UTF-8 is cut at that byte count (which can split
        /// a multi-byte character), shorter is padded with zeros.
        /// </summary>
        public static void AddString(List<byte> payload, string str, int maxLength)
        {
            // A null string writes a field of all zero bytes.
            byte[] strBytes = (str == null ? new byte[0] : Encoding.UTF8.GetBytes(str));

            for (int i = 0; i < maxLength; i++)
            {
                if (i < strBytes.Length)
                {
                    payload.Add((byte)strBytes[i]);
                }
                else
                {
                    payload.Add(0x00);
                }
            }
        }

        public static void AddUInt16(List<byte> payload, ushort value)
        {
            // Little-endian, so 0x1234 is written as 0x34, 0x12, matching GetUInt16.
            AddProtocolNum(payload, value, 2);
        }

        public static void AddInt32(List<byte> payload, int value)
        {
            // The cast keeps the bit pattern, so -1 is written as FF FF FF FF.
            AddProtocolNum(payload, (uint)value, 4);
        }

        /// <summary>
        /// Writes the low nbytes bytes least significant first; higher bytes of value are dropped.
        /// </summary>
        public static void AddProtocolNum(List<byte> payload, ulong value, int nbytes)
        {
            for (int i = 0; i < nbytes; i++)
            {
                payload.Add((byte)(value >> (i * 8)));
            }
        }

        /**
         * Add ip address bytes to payload.
         * @param payload The byte array.
         * @param ipAddress The ip address string.
         */
        public static void AddIPAddress(List<byte> payload, string ipAddress)
        {
            // An empty or unparseable address writes four zero bytes, keeping the payload layout
            // aligned.
            if (string.IsNullOrEmpty(ipAddress))
            {
                payload.AddRange(new byte[4]);
            }
            else
            {
                IPAddress ip;

                if (IPAddress.TryParse(ipAddress, out ip))
                {
                    // GetAddressBytes gives 4 bytes for IPv4 but 16 for an IPv6 string.
                    var ipBytes = ip.GetAddressBytes();
                    payload.AddRange(ipBytes);
                }
                else
                {
                    payload.AddRange(new byte[4]);
                }
            }
        }
        
        /**
         * Calculates DGP number from door number
         */
        public static int CalculateDgpNo(int doorNo)
        {
            // Integer division groups doors in blocks of four from door 17: doors 17-20 give 1,
            // 21-24 give 2, 25 gives 3.
            return ((doorNo - 17) / 4) + 1;
        }

        public static string GetBCDPin(byte[] packet, ref int offset)
        {
            var result = string.Empty;

            // Consumes a fixed 6-byte block whose last byte holds the digit count; digits are
            // packed two per byte from the start of the block.
            if (packet.Length >= (offset + 6))
            {
                var nDigits = packet[offset + 6 - 1];
                // A count above 10 returns an empty string but still skips the 6-byte block.
                if (nDigits <= 10)
                {
                    // Each byte yields two digits, so 3 digits read 2 bytes; 0x21, 0x03 give
                    // "1230", trimmed to "123".
                    for (int i = 0; i < (nDigits + 1) / 2; ++i)
                    {
                        result += ConvertBCDToStr(packet[offset + i]);
                    }
                    result = result.Substring(0, nDigits);
                }
                offset += 6;
            }

            return result;
        }

        public static string GetNacBCDPin(byte[] packet, ref int offset)
        {
            var result = string.Empty;

            if (packet.Length >= (offset + 6))
            {
                // NAC layout puts the digit count in the first byte and the packed digits right
                // after it, still in a 6-byte block.
                var nDigits = packet[offset];

                if (nDigits <= 10)
                {
                    for (int i = 0; i < (nDigits + 1) / 2; ++i)
                    {
                        result += ConvertBCDToStr(packet[offset + i + 1]);
                    }

                    result = result.Substring(0, nDigits);
                }

                offset += 6;
            }

            return result;
        }

        public static string GetBCDPin(byte[] packet, ref int offset, int nDigits)
        {
            var result = string.Empty;

            // The length check uses nDigits, while only (nDigits + 1) / 2 bytes are read and
            // consumed; 5 digits consume 3 bytes.
            if (packet.Length >= (offset + nDigits))
            {
                for (int i = 0; i < (nDigits + 1) / 2; ++i)
                {
                    result += ConvertBCDToStr(packet[offset + i]);
                }
                result = result.Substring(0, nDigits);
                offset += (nDigits + 1) / 2;
            }
            return result;
        }

        // Converts a pin character to its BCD value
        private static byte GetGalbevexBcdByte(char inchr)
        {
            // Characters outside digits and the three mapped letters or symbols become 0.
            byte bcd = 0;
            switch (inchr)
            {
                case 'P':
                case 'p':
                    bcd = 10;   // Galbevex pin reader 'P' translated to 10.
                    break;
                case 'T':
                case 't':
                    bcd = 11;   // Galbevex pin reader 'T' translated to 11.
                    break;
                case '#':
                    bcd = 12;   // Galbevex pin reader '#' translated to 12.
                    break;
                default:
                    if (inchr >= '0' && inchr <= '9')
                        bcd = (byte) (inchr - 48);
                    break;
            }

            return bcd;
        }

        // Converts a string of digits into galbevex BCD pin format
        // reverseDigits - true if the digits need to be in reversed order.
        public static List<byte> ConvertStrToBCD(string strIn, int maxDigits, bool reverseDigits = true)
        {
            var index = 0;
            var strToConvert = string.IsNullOrEmpty(strIn) ? string.Empty : strIn;

            var pinList = new List<byte>();

            // Pads with '0' up to maxDigits; a longer string is not truncated, so it produces more
            // bytes than maxDigits / 2.
            if (strToConvert.Length < maxDigits)
            {
                while (strToConvert.Length < maxDigits)
                {
                    // Pad the pin with zeros.
                    strToConvert += "0";
                }
            }

            // Make sure the length of the PIN is even length.
            if ((strToConvert.Length & 1) > 0)
                strToConvert += "0";

            // Packs each character pair into one byte. With reverseDigits the first character goes
            // in the low nibble, the order ConvertBCDToStr reads back: "123" with maxDigits 4
            // becomes "1230", then 0x21, 0x03.
            while (index < (strToConvert.Length - 1))
            {
                var bcdByteDigit1 = GetGalbevexBcdByte(strToConvert[index]);
                var bcdByteDigit2 = GetGalbevexBcdByte(strToConvert[index + 1]);

                if (reverseDigits)
                    pinList.Add((byte)(bcdByteDigit1 | (bcdByteDigit2 << 4)));
                else
                    pinList.Add((byte)(bcdByteDigit2 | (bcdByteDigit1 << 4)));

                index += 2; // Increment by two, as we did two digits.
            }

            return pinList;
        }

        public static bool HasSubDeviceType(DeviceType type)
        {
            // True only for the five listed types; every other type, including unknown values,
            // returns false.
            switch (type)
            {
                case DeviceType.WirelessKeyPad:
                case DeviceType.SerialCurrentLoop:
                case DeviceType.InputSensor:
                case DeviceType.Output2Expansion2A:
                case DeviceType.InputSensorMono:
                    return true;
            }

            return false;
        }

        public static string ConvertBCDToStr(byte b)
        {
            // The low nibble is printed before the high one, so 0x21 gives "12"; a nibble above 9
            // prints two characters, such as "10".
            int t1 = b & 0x000F;
            int t2 = ((b & 0x00F0)) >> 4;
            return String.Format("{0}{1}", t1, t2);
        }

        public static string GetRawCardData(byte[] packet, ref int offset)
        {
            // Reads 7 bytes and prints them last byte first: bytes 1..7 give "7.6.5.4.3.2.1".
            // Missing bytes print as 0.
            string cardData = String.Format("{6}.{5}.{4}.{3}.{2}.{1}.{0}",
                                             new object[] { GetByte(packet, offset),
                                                            GetByte(packet, offset+1),
                                                            GetByte(packet, offset+2),
                                                            GetByte(packet, offset+3),
                                                            GetByte(packet, offset+4),
                                                            GetByte(packet, offset+5),
                                                            GetByte(packet, offset+6)});
            // Advances by 7 even when the packet was shorter.
            offset += 7;
            return cardData;
        }

        public static string GetNacRawCardData(byte[] packet, ref int offset)
        {
            // First byte stays first, then the other six are reversed: bytes 1..7 give
            // "1.7.6.5.4.3.2".
            string cardData = String.Format("{0}.{6}.{5}.{4}.{3}.{2}.{1}",
                                             new object[] { GetByte(packet, offset),
                                                            GetByte(packet, offset+1),
                                                            GetByte(packet, offset+2),
                                                            GetByte(packet, offset+3),
                                                            GetByte(packet, offset+4),
                                                            GetByte(packet, offset+5),
                                                            GetByte(packet, offset+6)});
            // The NAC card field is 17 bytes wide; only the first 7 are formatted and the rest are
            // skipped.
            offset += 17;
            return cardData;
        }

        public static DateTime? GetUserDate(byte[] packet, ref int offset)
        {
            DateTime? result = null;
            // Only the first byte is bounds-checked; GetUInt32 treats missing bytes as zero, and
            // the offset still advances by 4.
            if (offset < packet.Length)
            {
                var val = (int)TcUtility.GetUInt32(packet, offset);
                offset += 4;
                // Zero means no date. A value with bit 31 set is negative after the cast and also
                // yields null.
                if (val > 0)
                {
                    // Bit layout from low to high: seconds 6 bits, minutes 6, hours 5, day 5,
                    // month 4, years since 2000 6; for example day 15 sits in bits 17-21.
                    int second = val & 0x3F;
                    int minute = (val >> 6) & 0x3F;
                    int hour = (val >> 12) & 0x1F;
                    int day = (val >> 17) & 0x1F;
                    int month = (val >> 22) & 0x0F;
                    int year = ((val >> 26) & 0x3F) + 2000;
                    // A zero month or day yields null; a month above 12 or a day past the month's
                    // end makes the DateTime constructor throw.
                    if (month != 0 && day != 0)
                    {
                        result = new DateTime(year, month, day, hour, minute, second).ToDateTimeUnspecified();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Door group 5, alarm group 2, floor group 1 give 0x01020005; the GetMELLALIO getters
        /// split such a key back into its parts.
        /// </summary>
        public static long GetPanelAccessGroup(int doorGroup, int alarmGroup, int floorGroup = 0)
        {
            // PAG unique key composed of 3x 8 bit values
            return ((long)floorGroup << 24) + (doorGroup + (alarmGroup << 16));
        }

        public static int GetMELLALIODoorGroup(long pagUniqueKey)
        {
            // Door group is the lowest 16 bits
            return (int)(pagUniqueKey & 0xFFFF);
        }

        public static int GetMELLALIOFloorGroup(long pagUniqueKey)
        {
            // Floor group uses upper 8 bit only - shift down by 24 bits
            return (int)(pagUniqueKey >> 24);
        }

        public static int GetMELLALIOAlarmGroup(long pagUniqueKey)
        {
            // Alarm group uses the 8 bits above door group - shift down by 16 bits and then mask out the lower part
            return (int)(pagUniqueKey >> 16 & 0xFF);
        }

        public static bool IsBitSet(int value, int bitPosition)
        {
            // Bit 0 is the least significant: value 5 (binary 101) has bits 0 and 2 set. For the
            // int overload the shift count is taken modulo 32.
            return ((value >> bitPosition) & 0x01) != 0;
        }

        public static bool IsBitSet(long value, int bitPosition)
        {
            return ((value >> bitPosition) & 0x01) != 0;
        }

        public static string GenerateChecksum(HolidayData holidayData)
        {
            // Years are cast to byte, so only their low 8 bits affect the checksum; field order
            // matters, since any change alters the hash.
            var input = new List<byte>
            {
                holidayData.StartDay,
                holidayData.StartMonth,
                (byte)holidayData.StartYear,
                holidayData.EndDay,
                holidayData.EndMonth,
                (byte)holidayData.EndYear,
                holidayData.HolidayTypes,
                holidayData.Flags
            }.ToArray();

            return GenerateChecksum(input);
        }

        public static string GenerateChecksum(TimezoneData tzData)
        {
            var byteList = new List<byte>();

            // A null object or null segment list hashes an empty input, giving the fixed SHA-256
            // of zero bytes.
            if (tzData != null && tzData.Segments != null)
            {
                // Six bytes per segment in list order, so reordering segments changes the
                // checksum.
                foreach (var segment in tzData.Segments)
                {
                    byteList.Add(segment.StartHour);
                    byteList.Add(segment.StartMinute);
                    byteList.Add(segment.EndHour);
                    byteList.Add(segment.EndMinute);
                    byteList.Add(segment.SegmentDays);
                    byteList.Add(segment.HolidayTypes);
                }
            }

            return GenerateChecksum(byteList.ToArray());
        }

        public static string GenerateChecksum(byte[] input)
        {
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(input);

            // Result is 64 lowercase hex characters with no separators.
            return BitConverter.ToString(hash).Replace("-", "").ToLower();
        }

        public static string GetIpAddress(byte[] packet, ref int offset)
        {
            var ip = new byte[] { 0, 0, 0, 0 };
            if (packet.Length > (offset + 3))
            {
                ip = packet.Skip(offset).Take(4).ToArray();
                offset += 4;
            }

            return new IPAddress(ip).ToString();
        }

        public static List<DeviceType> ConvertDeviceTypeFilter(int? deviceTypeFilter)
        {
            // Null means no filter and is returned as null, not as an empty list.
            if (!deviceTypeFilter.HasValue)
            {
                return null;
            }

            var deviceTypes = new List<DeviceType>();
            var filter = (DeviceType)deviceTypeFilter.Value;

            // Group values expand into their member types; DefaultDoor also includes LiftControl,
            // and any other value becomes a one-item list.
            if (filter == DeviceType.AllExpansionUnits)
            {
                deviceTypes.Add(DeviceType.Expansion2InputsAndOutput);
                deviceTypes.Add(DeviceType.TS2051PlusExpansion);
                deviceTypes.Add(DeviceType.ProductRange);
                deviceTypes.Add(DeviceType.TS2066InterfaceExpansion);
                deviceTypes.Add(DeviceType.Output2Expansion2A);
                deviceTypes.Add(DeviceType.Output2Expansion4A);
            }
            else if (filter == DeviceType.AllReaders)
            {
                deviceTypes.Add(DeviceType.DoorKeypad);
                deviceTypes.Add(DeviceType.WallKeypad);
                deviceTypes.Add(DeviceType.WirelessKeyPad);
            }
            else if (filter == DeviceType.AllInputSensors)
            {
                deviceTypes.Add(DeviceType.InputSensor);                
                deviceTypes.Add(DeviceType.InputSensorMono);                
                deviceTypes.Add(DeviceType.SerialCurrentLoop);                
            }
            else if (filter == DeviceType.DefaultDoor)
            {
                deviceTypes.Add(DeviceType.DefaultDoor);
                deviceTypes.Add(DeviceType.LiftControl);
            }
            else
            {
                deviceTypes.Add(filter);
            }

            return deviceTypes;
        }

        public static int ConvertToPercentage(int value, int limit = 255)
        {
            // This code will get current value and apply percentage to it (so 49 will be converted to 19%, for example)           
            return (int)((value * 100.0 / limit) + 0.5);
        }

        public static int ConvertFromPercentage(int percentage, int limit = 255)
        {
            // This code will get percentage and get real value (so 19 will be converted to 48, for example)           
            return (int)(((float)percentage * (float)limit) / 100.0);
        }

        public static byte GetPercentageByte(byte[] packet, ref int offset, byte defaultValue = 0)
        {
            // Reads one byte through the ref overload, so the offset advances only when a byte
            // exists, and scales it to 0..100.
            int value = TcUtility.GetByte(packet, ref offset, defaultValue);
            return (byte)ConvertToPercentage(value, 255);
        }

        public static bool IsHighLevelLiftConfigured(V8LiftData liftData)
        {
            // Null lift data is treated as not configured.
            if (liftData == null)
            {
                return false;
            }

            // True when either floor is null or zero; false only when both StartFloor and
            // LastFloor are set to non-zero values.
            return !(liftData.StartFloor != null && liftData.LastFloor != null && liftData.StartFloor != 0 && liftData.LastFloor != 0);
        }

        public static int GetDoorIndexForNac(int doorNo, int dgpNo)
        {
            // TS1071 has 17th door at PIM
            if (dgpNo == 16)
            {
                // Group 16 returns the door number unchanged instead of an index.
                return doorNo;
            }

            // Groups hold four doors starting at door 17: in group 2 the first door is 21, so door
            // 22 is index 2.
            var firstDoorNo = (dgpNo - 1) * 4 + 17;
            return doorNo - firstDoorNo + 1;
        }

        public static int GetDoorNoForNac(int doorIndex, int dgpNo)
        {
            // Inverse of GetDoorIndexForNac for groups other than 16: index 2 in group 2 gives
            // door 22.
            var doorNo = ((dgpNo - 1) * 4) + 17 + doorIndex - 1;
            return doorNo;
        }

        public static string BuildPanelUserName(string firstName, string lastName)
        {
            // Last name comes first; with no first name only the last name is used, and null
            // becomes "".
            var combinedName = !string.IsNullOrEmpty(firstName)
                ? $"{lastName} {firstName}"
                : (lastName ?? "");

            var maxNameLength = 16;
            if (combinedName.Length > maxNameLength)
            {
                // Panel names are capped at 16 characters, so longer combinations are cut
                // mid-word.
                combinedName = combinedName.Substring(0, maxNameLength);
            }

            return combinedName;
        }
        
        public static bool IsValidEmail(string email)
        {
            // Replaces the domain part with its ASCII punycode form so international domains pass
            // the ASCII-style check below.
            string DomainMapper(Match match)
            {
                var idn = new IdnMapping();
                string punycode = idn.GetAscii(match.Groups[2].Value);

                return match.Groups[1].Value + punycode;
            }

            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            try
            {
                email = Regex.Replace(
                    email,
                    @"(@)(.+)$",
                    DomainMapper,
                    RegexOptions.None,
                    TimeSpan.FromMilliseconds(200));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }

            try
            {
                return Regex.IsMatch(
                    email,
                    @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
                    RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        public static bool IsNACModel(PanelModel panelModel)
        {
            return panelModel == PanelModel.TS1071 || panelModel == PanelModel.IS1110;
        }
        public static bool IsSupportedConfig(PanelModel panelModel, DeviceType deviceType)
        {
            // NAC models accept only the listed device types; everything else, including
            // ExpansionUnit, is rejected.
            if (IsNACModel(panelModel))
            {
                switch (deviceType)
                {
                    case DeviceType.TC8112A:        // TC8112A is same as 8112
                    case DeviceType.AllExpansionUnits:
                    case DeviceType.Output2Expansion2A:
                    case DeviceType.WirelessKeyPad:
                    case DeviceType.SerialCurrentLoop:
                    case DeviceType.TC8212:         // TC8212 is same as TC8212A
                    case DeviceType.TC8300:         // TC8300 card reader
                    case DeviceType.TC8300Mini:     // TC8300 Mini reader.
                    case DeviceType.TS8340:         // TS 8340.
                    case DeviceType.TS8300:         // TS8300 card reader
                    case DeviceType.TS8300ATS:
                    case DeviceType.APBio:          // APBio Reader
                    case DeviceType.TS9100AP:       // TS9100 AP
                    case DeviceType.TS9010AP:       // AP-Lite (TS9010AP)
                    case DeviceType.TS8340ATS:      // TS8340ATS card reader
                    case DeviceType.TS1009:
                    case DeviceType.OSDPInterface:
                        return true;

                    default:
                        return false;
                }
            }
            else if (panelModel != PanelModel.TC1050)
            {
                // For models other than TC1050 only these two types are rejected; TC1050 accepts
                // every type.
                if (deviceType == DeviceType.ExpansionUnit || deviceType == DeviceType.OutputSingleElevator)
                {
                    return false;
                }
            }
            
            return true;
        }

        public static bool IsNullCardData(string cardData)
        {
            // IsNullOrEmpty here is the Abp string extension, so a null input returns true instead
            // of throwing.
            if (cardData.IsNullOrEmpty())
            {
                return true;
            }

            var bytes = cardData.Split('.');

            // Parts that are not integers are ignored, so "0.0.0" and "x.y" both count as null
            // card data; one non-zero number makes it false.
            foreach (var value in bytes)
            {
                if (int.TryParse(value, out var intValue))
                {
                    if (intValue != 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static DateTime? ConvertDatetimeToUtc(DateTime? dateTime)
        {
            if (dateTime != null)
            {
                // Unspecified values are relabelled as UTC without shifting the clock time; Local
                // values are converted, and UTC values stay as they are.
                if (dateTime.Value.Kind == DateTimeKind.Unspecified)
                {
                    dateTime = DateTime.SpecifyKind((DateTime)dateTime, DateTimeKind.Utc);
                }
                else
                {
                    dateTime = dateTime.Value.ToUniversalTime();
                }
            }
            return dateTime;
        }

        public static int rgb(int r, int g, int b)
        {
            // Packs the channels as 0xRRGGBB; each argument is expected in 0..255, since larger
            // values spill into the next channel.
            return (r << 16) + (g << 8) + b;
        }

        /// <summary>
        /// Filled on first call to GetPriorityColor and then reused; keys 0-9 are buckets of ten
        /// priority levels.
        /// </summary>
        private static Dictionary<int, int> _alarmPriorityColors;
        public static int GetPriorityColor(int priority)
        {
            if (_alarmPriorityColors == null)
            {
                _alarmPriorityColors = new Dictionary<int, int>();
                _alarmPriorityColors[0] = rgb(236, 70, 70);  // Panic
                _alarmPriorityColors[1] = rgb(236, 70, 70);  // Panic
                _alarmPriorityColors[2] = rgb(255, 132, 50);  // Medical 
                _alarmPriorityColors[3] = rgb(255, 132, 50);  // Medical
                _alarmPriorityColors[4] = rgb(0, 152, 255);  // Locked / Unlocked duress
                _alarmPriorityColors[5] = rgb(0, 152, 255);  // Locked / Unlocked duress
                _alarmPriorityColors[6] = rgb(162, 138, 233);  // Fire
                _alarmPriorityColors[7] = rgb(162, 138, 233);  // Fire
                _alarmPriorityColors[8] = rgb(216, 192, 69);  // Security
                _alarmPriorityColors[9] = rgb(216, 192, 69);  // Security
            }

            // Priorities 1-10 map to bucket 0, 11-20 to bucket 1, 95 to bucket 9; the % 10 wraps
            // 101 back to bucket 0, and zero or negative uses bucket 0.
            var index = priority > 0 ? ((priority - 1) / 10) % 10 : 0;
            if (_alarmPriorityColors.ContainsKey(index))
            {
                return _alarmPriorityColors[index];
            }
            return 0;
        }

        /// <summary>
        /// Built on first call to GetEventCodeColor; several entries copy another entry's colour.
        /// </summary>
        private static Dictionary<EventCode, int> _eventCodeColors;
        public static int GetEventCodeColor(EventCode eventCode)
        {
            if (_eventCodeColors == null)
            {
                _eventCodeColors = new Dictionary<EventCode, int>();

                _eventCodeColors[EventCode.PanicAlarm] = rgb(179, 48, 37);
                _eventCodeColors[EventCode.DuressAlarm] = rgb(179, 48, 37);
                _eventCodeColors[EventCode.Duress] = rgb(179, 48, 37);

                _eventCodeColors[EventCode.Locked] = rgb(139, 197, 63);
                // Copies read earlier entries, so Locked, Unlocked, ScheduleLocked and Duress must
                // be assigned before the lines that reuse them, or the lookup throws
                // KeyNotFoundException.
                _eventCodeColors[EventCode.RadioUnlocked] = _eventCodeColors[EventCode.Locked];

                _eventCodeColors[EventCode.Unlocked] = rgb(179, 48, 37);
                _eventCodeColors[EventCode.KeypadUnlockedDuress] = _eventCodeColors[EventCode.Unlocked];

                _eventCodeColors[EventCode.UnlockedSchedule] = rgb(240, 134, 80);
                _eventCodeColors[EventCode.ScheduleLocked] = rgb(204, 125, 49);
                _eventCodeColors[EventCode.DoorClosed] = rgb(139, 197, 63);
                _eventCodeColors[EventCode.DoorOpen] = rgb(27, 117, 187);
                _eventCodeColors[EventCode.DoorIsOpenAlarm] = rgb(216, 192, 69);

                _eventCodeColors[EventCode.InputOff] = rgb(139, 197, 63);
                _eventCodeColors[EventCode.InputOn] = rgb(139, 197, 63);
                _eventCodeColors[EventCode.InputOffOn] = rgb(27, 117, 187);

                _eventCodeColors[EventCode.KeypadDuressAlarm] = _eventCodeColors[EventCode.Unlocked];
                _eventCodeColors[EventCode.ABA2] = _eventCodeColors[EventCode.ScheduleLocked];
                _eventCodeColors[EventCode.ArmFenceAlarm] = _eventCodeColors[EventCode.Duress];
                _eventCodeColors[EventCode.WarningAlarmPresentCard] = _eventCodeColors[EventCode.ScheduleLocked];
            }            

            if (_eventCodeColors.ContainsKey(eventCode))
            {
                return _eventCodeColors[eventCode];
            }
            // Event codes without an entry get 0, which is black in the 0xRRGGBB packing.
            return 0;
        }

        public static TimeSpan GetTimeSpanForTomorrow()
        {
            // Time left until the next local midnight; DateTime.Now is read twice, so the result
            // can be off by the time between the two reads.
            DateTime tomorrow = DateTime.Now.AddDays(1);
            DateTime atMidnight = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, 0, 0, 0);
            TimeSpan difference = atMidnight - DateTime.Now;

            return difference;
        }
             
        /// <summary>
        /// Major 2, minor 5 gives 205; minor must stay below 100 to decode correctly.
        /// </summary>
        public static int BuildVersionNumber(int vMajor, int vMinor) { return vMajor * 100 + vMinor; }

        public static string GetVersionString(int versionNumber)
        {
            var major = versionNumber / 100;
            // Inverse of BuildVersionNumber: 215 gives "2.15", and 205 gives "2.5" because the
            // minor part is not zero-padded.
            var minor = versionNumber % 100;
            return $"{major}.{minor}";
        }

        public static IList<DeviceCommandAction> ParseUpdateStatusDeviceActions(IList<string> deviceUids)
        {
            var retVal = new List<DeviceCommandAction>();

            // Null or empty input returns an empty list, not null.
            if (deviceUids!=null && deviceUids.Count > 0)
            {
                var byExtensionDevices = new Dictionary<DeviceType, List<string>>();
                foreach (var deviceUid in deviceUids)
                {
                    var deviceType = UidHelper.GetDeviceType(deviceUid);
                    // Uses numeric ranges of the DeviceType enum, so each family's members must
                    // keep contiguous values for this bucketing to hold; types outside the ranges
                    // get their own bucket.
                    if ((int)deviceType >= (int)DeviceType.Expansion2InputsAndOutput && (int)deviceType <= (int)DeviceType.Output2Expansion2A)
                    {
                        if (!byExtensionDevices.ContainsKey(DeviceType.AllExpansionUnits))
                        {
                            byExtensionDevices[DeviceType.AllExpansionUnits] = new List<string>();
                        }
                        byExtensionDevices[DeviceType.AllExpansionUnits].Add(deviceUid);
                    }
                    else if ((int)deviceType >= (int)DeviceType.DoorKeypad && (int)deviceType <= (int)DeviceType.WirelessKeyPad)
                    {
                        if (!byExtensionDevices.ContainsKey(DeviceType.AllReaders))
                        {
                            byExtensionDevices[DeviceType.AllReaders] = new List<string>();
                        }
                        byExtensionDevices[DeviceType.AllReaders].Add(deviceUid);
                    }
                    else if ((int)deviceType >= (int)DeviceType.InputSensor && (int)deviceType <= (int)DeviceType.SerialCurrentLoop)
                    {
                        if (!byExtensionDevices.ContainsKey(DeviceType.AllInputSensors))
                        {
                            byExtensionDevices[DeviceType.AllInputSensors] = new List<string>();
                        }
                        byExtensionDevices[DeviceType.AllInputSensors].Add(deviceUid);
                    }
                    else
                    {
                        if (!byExtensionDevices.ContainsKey(deviceType))
                        {
                            byExtensionDevices[deviceType] = new List<string>();
                        }
                        byExtensionDevices[deviceType].Add(deviceUid);
                    }
                }

                // Each bucket is turned into range actions independently, so a range never spans
                // two device families.
                foreach (var kvp in byExtensionDevices)
                {
                    var actions = BuildUpdateStatusDeviceActions(kvp.Value);
                    retVal.AddRange(actions);
                }
            }

            return retVal;
        }

        private static IList<DeviceCommandAction> BuildUpdateStatusDeviceActions(IList<string> deviceUids)
        {
            var retVal = new List<DeviceCommandAction>();

            if (deviceUids != null && deviceUids.Count > 0)
            {
                // Uids must be dot-separated numbers, since Version.Parse throws otherwise;
                // sorting as versions orders 1.10 after 1.9, and the strings passed on are
                // Version.ToString output.
                var sortedVersionDevices = deviceUids.Select(Version.Parse).OrderBy(arg => arg).Select(arg => arg.ToString()).ToList();

                string start = null;
                string end = null;

                foreach (var deviceUid in sortedVersionDevices)
                {
                    if (start == null)
                    {
                        start = deviceUid;
                        end = start;
                    }
                    else if ((UidHelper.GetDeviceNumber(deviceUid) == UidHelper.GetDeviceNumber(end) + 1))
                    {
                        end = deviceUid;
                    }
                    else
                    {
                        // A gap closes the current range and starts a new one at this uid.
                        var action = CreateUpdateStatusGroupAction(start, end);
                        retVal.Add(action);
                        start = deviceUid;
                        end = start;
                    }
                }

                // Emits the last open range, which the loop never closes.
                if (start != null)
                {
                    var action = CreateUpdateStatusGroupAction(start, end);
                    retVal.Add(action);
                }
            }

            return retVal;
        }

        public static DeviceCommandAction CreateUpdateStatusGroupAction(string start, string end)
        {
            var retVal = new DeviceCommandAction { DeviceUid = start, ControlCommand = ControlCommand.UpdateStatusGroup };
            // A single-device range carries no extra parameter; a wider one adds the end uid as an
            // UntilUid parameter.
            if (start != end)
            {
                retVal.ExtraParameters = new List<ActionParameter>();
                retVal.ExtraParameters.Add(new ActionParameter { ActionParameterType = ActionParameterType.UntilUid, Value = end });
            }

            return retVal;
        }

        public static string FilterTextString(string input)
        {
            // Null or empty input is returned unchanged, so null stays null.
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            var exceptionList = new List<char>()
            {
                '~',
                '^',
                '\\',
                '|',
                '{',
                '}',
                '@',
            };

            // Removes every occurrence of the listed characters and keeps all other characters in
            // their order.
            var result = input.Where(x => !exceptionList.Contains(x));

            // Convert IEnumerable<char> to a string
            StringBuilder stringBuilder = new StringBuilder();
            foreach (char c in result)
            {
                stringBuilder.Append(c);
            }

            return stringBuilder.ToString();
        }

        public static void AddStringWithFilter(List<byte> payload, string str, int maxLength)
        {
            // Filtering happens before the fixed-width encoding, so removed characters free space
            // in the field instead of being padded out.
            var filteredStr = FilterTextString(str);
            AddString(payload, filteredStr, maxLength);
        }
    }
}
