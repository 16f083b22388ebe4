/*
 * Static helpers for a device wire protocol and the services around it. Little-endian readers take
 * a byte array and mostly advance a ref offset, returning zero or a default instead of throwing
 * when bytes run out; matching writers append to a List<byte> payload in the same byte order.
 * Further groups cover BCD PIN and card-data codecs, a packed date, IP addresses, range and serial
 * checks, SHA-256 hex checksums of holiday and timezone data, and the grouping of device UIDs into
 * UpdateStatus command actions over runs of consecutive device numbers. The only shared state is
 * two colour tables built lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Globalization;
using RabbitMQ.Client;
using System.Security.Cryptography;
using quadavan.ServiceCore.Shared;

namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Most members are extension methods on byte[] or List&lt;byte&gt;, so callers can write
    /// packet.GetByte(ref offset) or payload.AddUInt16(value) and chain reads through one offset
    /// variable.
    /// </summary>
    public static class TcUtility
    {
        /// <summary>
        /// Strips surrounding double quotes and splits on ':'; for example "\"ABC:3\"" gives
        /// ("ABC", 3). Any part count other than two gives ("", 0), and a non-numeric path makes
        /// Convert.ToInt32 throw.
        /// </summary>
        public static (string, int) ExtractSerialAndPath(string data)
        {
            string[] columns = data.Trim('\"').Split(':');
            string serialNumber = "";
            int cloudPath = 0;

            if (columns.Length == 2)
            {
                serialNumber = columns[0];
                cloudPath = Convert.ToInt32(columns[1]);
            }

            return (serialNumber, cloudPath);
        }

        /// <summary>
        /// Only the length is checked: any non-empty string of exactly 12 characters passes,
        /// whatever its characters are.
        /// </summary>
        public static bool IsValidSerialNumber(string? sn)
        {
            return !string.IsNullOrEmpty(sn) && sn.Length == 12;
        }

        /// <summary>
        /// Pure prefix test; because "291" is one of the accepted prefixes, every serial accepted
        /// by IsTS1067NacSerialNumber is accepted here too.
        /// </summary>
        public static bool IsNacSerialNumber(string serialNo)
        {
            return !string.IsNullOrEmpty(serialNo) && (serialNo.StartsWith("267") || serialNo.StartsWith("287") || serialNo.StartsWith("291"));
        }

        public static bool IsTS1067NacSerialNumber(string serialNo)
        {
            return !string.IsNullOrEmpty(serialNo) && serialNo.StartsWith("291");
        }

        /// <summary>
        /// Same quote and colon handling as ExtractSerialAndPath, but both parts must be numeric:
        /// "\"12:1\"" gives (12, 1), a wrong part count gives (0, 0), and a non-numeric part
        /// throws.
        /// </summary>
        public static (int id, int path) ExtractIdAndPath(string data)
        {
            string[] columns = data.Trim('\"').Split(':');
            int deviceId = 0;
            int cloudPath = 0;

            if (columns.Length == 2)
            {
                deviceId = Convert.ToInt32(columns[0]);
                cloudPath = Convert.ToInt32(columns[1]);
            }

            return (deviceId, cloudPath);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this means 1..16 or 65..80 inclusive, with a gap
        /// from 17 to 64.
        /// </summary>
        public static bool IsRasRange(int item)
        {
            return item >= 1 && item <= 16 || item >= 65 && item <= 80;
        }

        public static bool IsSoftTimezoneRange(int item)
        {
            return item >= 25 && item <= 41;
        }

        /// <summary>
        /// Together with IsSoftTimezoneRange (25..41) this covers 0..63 with no overlap: 0..24 and
        /// 42..63 here, the middle block there.
        /// </summary>
        public static bool IsTimezoneRange(int item)
        {
            return item >= 0 && item <= 24 || item >= 42 && item <= 63;
        }

        /// <summary>
        /// On success returns the byte and advances offset by one; past the end it returns
        /// defaultValue and leaves offset alone, so every later read also falls back to defaults.
        /// </summary>
        public static byte GetByte(this byte[] packet, ref int offset, byte defaultValue = 0)
        {
            if (packet.Length > offset)
                return packet[offset++];
            else
                return defaultValue;
        }

        /// <summary>
        /// One second is 1000 ms and one ms is 10,000 ticks; the long literals make the product
        /// long, so 3600 s becomes 36,000,000,000 ticks without int overflow.
        /// </summary>
        public static long SecondsToTicks(int seconds)
        {
            return seconds * 1000L * 10000L;
        }

        /// <summary>
        /// Truncates to whole milliseconds (15,000 ticks become 1 ms); the int cast holds spans
        /// only up to int.MaxValue milliseconds.
        /// </summary>
        public static int TicksToMsec(long ticks)
        {
            return (int)(ticks / 10000);
        }

        /// <summary>
        /// Non-ref overload: offset is a local copy, so the caller's position never moves; a null
        /// packet or an offset at or past the end gives defaultValue.
        /// </summary>
        public static byte GetByte(this byte[]? packet, int offset, byte defaultValue = 0)
        {
            if (packet != null && packet.Length > offset)
                return packet[offset++];
            else
                return defaultValue;
        }

        /// <summary>
        /// Low byte first: 0x34 then 0x12 gives 0x1234 and advances offset by 2. With one byte left
        /// it returns that byte alone and advances by 1; with none it returns 0 and leaves offset
        /// unchanged.
        /// </summary>
        public static UInt16 GetUInt16(this byte[] packet, ref int offset)
        {
            UInt16 u16 = 0;
            if (packet.Length > offset)
            {
                u16 = packet[offset++];
                if (packet.Length > offset)
                {
                    u16 = (UInt16)(u16 + (UInt16)(packet[offset] << 8));
                    offset++;
                }
            }

            return u16;
        }

        /// <summary>
        /// Same byte order as GetUInt16, but the value is built in Int16 arithmetic, so 0xFF, 0xFF
        /// reads as -1 and any high byte of 0x80 or above gives a negative result.
        /// </summary>
        public static Int16 GetInt16(this byte[] packet, ref int offset)
        {
            Int16 u16 = 0;
            if (packet.Length > offset)
            {
                u16 = packet[offset++];
                if (packet.Length > offset)
                {
                    u16 = (Int16)(u16 + (Int16)(packet[offset] << 8));
                    offset++;
                }
            }

            return u16;
        }

        /// <summary>
        /// Passes its own copy of offset by ref, so the reader advances only that copy and the
        /// caller's offset is unchanged.
        /// </summary>
        public static UInt16 GetUInt16(this byte[] packet, int offset)
        {
            return GetUInt16(packet, ref offset);
        }

        /// <summary>
        /// Three bytes, low first: 0x01, 0x02, 0x03 gives 0x030201 (197121). It stops at the array
        /// end and advances offset only past the bytes actually read. It is not an extension
        /// method, so it is called as TcUtility.GetUInt24.
        /// </summary>
        public static int GetUInt24(byte[] packet, ref int offset)
        {
            UInt32 value = 0;
            if (packet.Length > offset)
            {
                value = packet[offset++];
                if (packet.Length > offset)
                {
                    value += (UInt32)(packet[offset++] << 8);
                    if (packet.Length > offset)
                        value += (UInt32)(packet[offset++] << 16);
                }
            }

            return (int)value;
        }

        /// <summary>
        /// Four bytes, low first, without moving any offset; bytes past the end count as zero, so a
        /// two-byte tail 0x01, 0x02 gives 0x0201.
        /// </summary>
        public static UInt32 GetUInt32(this byte[] packet, int offset)
        {
            UInt32 value = 0;
            for (int shift = 0; shift < 4; shift++)
            {
                if (packet.Length > offset + shift)
                {
                    value += (UInt32)(packet[offset + shift] << (8 * shift));
                }
            }

            return value;
        }

        /// <summary>
        /// Mixed layout: the first two bytes are the top 16 bits in high-to-low order, and the last
        /// two are the low 16 bits read low byte first. Bytes 0x03, 0x00, 0x01, 0x00 give
        /// 0x03000001. The result is 0 unless all four bytes are present.
        /// </summary>
        public static UInt32 GetUInt32NacDevice(byte[] packet, int offset)
        {
            uint value = 0;
            if (packet.Length > offset + 3)
            {
                int byte1 = GetByte(packet, offset, 0);
                int byte2 = GetByte(packet, offset + 1, 0);
                value = (uint)(GetUInt16(packet, offset + 2) | (byte1 << 24) | (byte2 << 16));
            }

            return value;
        }

        /// <summary>
        /// Writes the layout read by GetUInt32NacDevice: bits 24-31, bits 16-23, then the low 16
        /// bits low byte first. When the top byte is 3 and the low 16 bits are zero, bit 0 is set
        /// first, so 0x03000000 goes out as 0x03000001.
        /// </summary>
        public static void AddNacDevice(List<byte> payload, int value)
        {
            if ((value >> 24) == 3 && (value & 0xFFFF) == 0)
            {
                value |= 0x01;
            }

            payload.Add((byte)(value >> 24));
            payload.Add((byte)(value >> 16));
            TcUtility.AddUInt16(payload, (ushort)value);
        }

        /// <summary>
        /// Same low-byte-first assembly as GetUInt32 but into an int, so a fourth byte of 0x80 or
        /// above makes the value negative.
        /// </summary>
        public static int GetInt(byte[] packet, int offset)
        {
            int value = 0;
            for (int shift = 0; shift < 4; shift++)
            {
                if (packet.Length > offset + shift)
                {
                    value += packet[offset + shift] << (8 * shift);
                }
            }

            return value;
        }
        /// <summary>
        /// Decodes at most maxLength UTF-8 bytes, keeps the text before the first NUL and trims
        /// whitespace, so "AB\0\0" gives "AB". The offset is not advanced, so the caller must step
        /// past the field itself.
        /// </summary>
        public static string GetName(this byte[] packet, int offset, int maxLength)
        {
            string name = string.Empty;
            if (packet.Length > offset)
            {
                int nbytes = Math.Min(packet.Length - offset, maxLength);
                name = Encoding.UTF8.GetString(packet, offset, nbytes).Split('\0').ElementAt(0);
            }

            return name.Trim();
        }

        /// <summary>
        /// A segment is empty when it has no day bits, no holiday bits, and its start time equals
        /// its end time (a zero-length span).
        /// </summary>
        public static bool IsTimezoneSegmentEmpty(TimezoneSegment segment)
        {
            return segment.SegmentDays == 0 && segment.HolidayTypes == 0 &&
            segment.StartHour == segment.EndHour && segment.StartMinute == segment.EndMinute;
        }

        /// <summary>
        /// Always appends exactly maxLength bytes, so the fields after it keep fixed positions.
        /// Longer text is cut at a byte boundary, which can split a multi-byte UTF-8 character;
        /// shorter or null text is padded with zeros.
        /// </summary>
        public static void AddString(this List<byte> payload, string str, int maxLength)
        {
            byte[] nameBytes = str == null ? new byte[0] : Encoding.UTF8.GetBytes(str);
            for (int i = 0; i < maxLength; i++)
            {
                if (i < nameBytes.Length)
                {
                    payload.Add(nameBytes[i]);
                }
                else
                {
                    payload.Add(0);
                }
            }
        }

        public static void AddUInt16(this List<byte> payload, UInt16 value)
        {
            AddProtocolNum(payload, value, 2);
        }

        /// <summary>
        /// The cast to uint and then the widening to UInt64 keep the two's-complement bits, so -1
        /// is written as FF FF FF FF.
        /// </summary>
        public static void AddInt32(this List<byte> payload, Int32 value)
        {
            AddProtocolNum(payload, (uint)value, 4);
        }

        /// <summary>
        /// Multiplication binds tighter than &gt;&gt;, so byte i is value &gt;&gt; (8*i); 0x1234
        /// with nbytes 2 appends 0x34 then 0x12. Bits above nbytes*8 are dropped.
        /// </summary>
        public static void AddProtocolNum(this List<byte> payload, UInt64 value, int nbytes)
        {
            for (int i = 0; i < nbytes; i++)
            {
                payload.Add((byte)(value >> 8 * i));
            }
        }

        /// <summary>
        /// Null, empty or unparseable input writes four zero bytes. A parsed address is appended in
        /// network order; an IPv4 string adds 4 bytes, but an IPv6 string would add 16 and shift
        /// every later field.
        /// </summary>
        public static void AddIPAddress(List<byte> payload, string ipAddress)
        {
            // xxx.xxx.xxx.xxx
            if (string.IsNullOrEmpty(ipAddress))
            {
                payload.AddRange(new byte[] { 0, 0, 0, 0 });
            }
            else
            {
                if (IPAddress.TryParse(ipAddress, out IPAddress? address))
                {
                    byte[] bytes = address.GetAddressBytes();
                    payload.AddRange(bytes);
                }
                else
                {
                    payload.AddRange(new byte[] { 0, 0, 0, 0 });
                }
            }
        }

        /// <summary>
        /// Groups of four doors starting at door 17: doors 17-20 give 1 and 21-24 give 2. Integer
        /// division truncates toward zero, so doors 14-16 also give 1 and door 13 gives 0.
        /// </summary>
        public static int CalculateDgpNo(int doorNo)
        {
            return ((doorNo - 17) / 4) + 1;
        }

        /// <summary>
        /// Retrieves the BCD Pin .
        /// </summary>
        public static string GetBCDPin(this byte[] packet, ref int offset)
        {
            // The record is six bytes: five BCD bytes holding up to ten digits, then the digit
            // count in the sixth. Count 4 with bytes 0x21, 0x43 reads two bytes, giving "12" +
            // "34" = "1234". A count above 10 gives an empty PIN but still advances offset by 6; a
            // packet too short for six bytes leaves offset unchanged.
            string pin = string.Empty;
            if (packet.Length >= offset + 6)
            {
                byte nDigits = packet[offset + 5];
                if (nDigits <= 10)
                {
                    for (int i = 0; i < (nDigits + 1) / 2; i++)
                    {
                        pin += ConvertBCDToStr(packet[offset + i]);
                    }

                    pin = pin.Substring(0, nDigits);
                }

                offset += 6;
            }

            return pin;
        }

        /// <summary>
        /// Same six-byte record as GetBCDPin, but the digit count comes first and the BCD bytes
        /// follow it.
        /// </summary>
        public static string GetNacBCDPin(byte[] packet, ref int offset)
        {
            string pin = string.Empty;
            if (packet.Length >= offset + 6)
            {
                byte nDigits = packet[offset];
                if (nDigits <= 10)
                {
                    for (int i = 0; i < (nDigits + 1) / 2; i++)
                    {
                        pin += ConvertBCDToStr(packet[offset + i + 1]);
                    }

                    pin = pin.Substring(0, nDigits);
                }

                offset += 6;
            }

            return pin;
        }

        /// <summary>
        /// The caller supplies the digit count, and offset advances only by the bytes consumed: 5
        /// digits read (5+1)/2 = 3 bytes, and Substring drops the sixth nibble.
        /// </summary>
        public static string GetBCDPin(this byte[] packet, ref int offset, int nDigits)
        {
            string pin = string.Empty;
            if (packet.Length >= offset + nDigits)
            {
                for (int i = 0; i < (nDigits + 1) / 2; i++)
                {
                    pin += ConvertBCDToStr(packet[offset + i]);
                }

                pin = pin.Substring(0, nDigits);

                offset += (nDigits + 1) / 2;
            }

            return pin;
        }

        /// <summary>
        /// Maps one PIN character to a nibble: '0'-'9' map to their value, P/p to 0xA, T/t to 0xB,
        /// '#' to 0xC, and any other character silently becomes 0.
        /// </summary>
        private static byte GetGalbevexBcdByte(char inchr)
        {
            byte bvalue = 0;
            switch (inchr)
            {
                case 'P':
                case 'p':
                    bvalue = 0xA;
                    break;

                case 'T':
                case 't':
                    bvalue = 0xB;
                    break;

                case '#':
                    bvalue = 0xC;
                    break;

                default:
                    if (inchr >= '0' && inchr <= '9')
                    {
                        bvalue = (byte)(inchr - '0');
                    }
                    break;
            }

            return bvalue;
        }

        /// <summary>
        /// Pads on the right with '0' up to maxDigits and then to an even length, and packs two
        /// characters per byte. With reverseDigits, the first character goes into the low nibble,
        /// which matches the low-then-high order of ConvertBCDToStr: "123" with maxDigits 4 becomes
        /// "1230" and gives 0x21, 0x03; without it the result is 0x12, 0x30. Input longer than
        /// maxDigits is not truncated.
        /// </summary>
        public static List<byte> ConvertStrToBCD(String strIn, int maxDigits, bool reverseDigits = true)
        {
            int i = 0;
            byte byte1, byte2;
            string pin = string.IsNullOrEmpty(strIn) ? string.Empty : strIn;

            List<byte> pinBytes = new List<byte>();
            if (pin.Length < maxDigits)
            {
                // The loop has an empty body; its increment clause appends "0" until the length
                // reaches maxDigits.
                for (; pin.Length < maxDigits; pin += "0") ;
            }

            if ((pin.Length & 0x1) > 0) // add one character to make it even
                pin += "0";
            for (; (i < pin.Length - 1);)
            {
                byte1 = GetGalbevexBcdByte(pin[i]);
                byte2 = GetGalbevexBcdByte(pin[i + 1]);
                if (reverseDigits)
                    pinBytes.Add((byte)(byte1 | (byte2 << 4)));
                else
                    pinBytes.Add((byte)(byte2 | (byte1 << 4)));
                i += 2;
            }
            return pinBytes;
        }

        public static bool HasSubDeviceType(DeviceType type)
        {
            return type == DeviceType.SUPERPOINT_GROUP_V3 ||
                    type == DeviceType.SUPERALARM32_GROUP_V3 ||
                    type == DeviceType.SUPERALARM32_GROUP_V1 ||
                    type == DeviceType.SUPER_ALARM16 ||
                    type == DeviceType.SUPERALARM32_GROUP_V2;
        }

        /// <summary>
        /// Prints the low nibble first, then the high nibble, each as a decimal number, so 0x21
        /// gives "12". A nibble of 10-15 prints two characters (0xA1 gives "110"), which shifts the
        /// digit positions that the PIN readers cut with Substring.
        /// </summary>
        public static string ConvertBCDToStr(byte b)
        {
            int n1 = (b) & 0xf;
            int n2 = b >> 4;
            return string.Format("{0}{1}", n1, n2);
        }

        /// <summary>
        /// Formats seven bytes as dot-separated decimals, last byte first, so bytes 1..7 give
        /// "7.6.5.4.3.2.1". Missing bytes read as 0 through GetByte, and offset always advances by
        /// 7.
        /// </summary>
        public static string GetRawCardData(byte[] packet, ref int offset)
        {
            string format = "{6}.{5}.{4}.{3}.{2}.{1}.{0}";
            object[] values = new object[7]
            {
                GetByte(packet, offset, 0),
                GetByte(packet, offset + 1, 0),
                GetByte(packet, offset + 2, 0),
                GetByte(packet, offset + 3, 0),
                GetByte(packet, offset + 4, 0),
                GetByte(packet, offset + 5, 0),
                GetByte(packet, offset + 6, 0),
            };

            var cardData = string.Format(format, values);

            offset += 7;

            return cardData;
        }

        /// <summary>
        /// The first byte stays first and the other six are reversed, so bytes 1..7 give
        /// "1.7.6.5.4.3.2". Offset advances by 17, although only the first seven bytes are
        /// formatted.
        /// </summary>
        public static string GetNacRawCardData(byte[] packet, ref int offset)
        {
            string format = "{0}.{6}.{5}.{4}.{3}.{2}.{1}";
            object[] values = new object[7]
            {
                GetByte(packet, offset, 0),
                GetByte(packet, offset + 1, 0),
                GetByte(packet, offset + 2, 0),
                GetByte(packet, offset + 3, 0),
                GetByte(packet, offset + 4, 0),
                GetByte(packet, offset + 5, 0),
                GetByte(packet, offset + 6, 0),
            };

            var cardData = string.Format(format, values);

            offset += 17;

            return cardData;
        }

        /// <summary>
        /// Decodes a four-byte value, low byte first. Bits 0-5 hold the seconds, 6-11 the minutes,
        /// 12-16 the hour, 17-21 the day, 22-25 the month and 26-31 the years after 2000. Zero, or
        /// a zero month or day, gives null. A year of 2032 or later sets bit 31, which makes the
        /// int negative, so it also gives null. Offset advances by 4 once any byte remains. Field
        /// values outside DateTime's ranges, such as minute 61, make the constructor throw.
        /// </summary>
        public static DateTime? GetUserDate(byte[] packet, ref int offset)
        {
            DateTime? dateTime = null;

            if (offset < packet.Length)
            {
                int date = (int)GetUInt32(packet, offset);
                offset += 4;

                if (date > 0)
                {
                    int sec = date & 0x3F;
                    int min = (date >> 6) & 0x3F;
                    int hour = (date >> 12) & 0x1F;
                    int day = (date >> 17) & 0x1F;
                    int mon = (date >> 22) & 0x0F;
                    int year = ((date >> 26) & 0x3F) + 2000;

                    if (mon != 0 && day != 0)
                    {
                        dateTime = new DateTime(year, mon, day, hour, min, sec);
                    }
                }
            }

            return dateTime;
        }

        /// <summary>
        /// Example: door 5, alarm 2, floor 1 gives (1&lt;&lt;24) + 5 + (2&lt;&lt;16) = 0x1020005.
        /// </summary>
        public static long GetPanelAccessGroup(int doorGroup, int alarmGroup, int floorGroup=0)
        {
            // Layout: door group in bits 0-15, alarm group from bit 16, floor group from bit 24;
            // GetMELLALIO* read them back, and an alarm group above 255 spills into the floor bits.
            return (((long)floorGroup)<<24) + (doorGroup + (alarmGroup << 16));
        }

        /// <summary>
        /// Takes the low 16 bits; for 0x1020005 this gives 5.
        /// </summary>
        public static int GetMELLALIODoorGroup(long pagUniqueKey)
        {
            return (int)(pagUniqueKey & 0x0000FFFF);
        }

        /// <summary>
        /// Everything from bit 24 upward, so 0x1020005 gives 1. An alarm group above 255 written by
        /// GetPanelAccessGroup is also read back here as part of the floor.
        /// </summary>
        public static int GetMELLALIOFloorGroup(long pagUniqueKey)
        {
            return (int)(pagUniqueKey >> 24);
        }

        /// <summary>
        /// Keeps only bits 16-23, so 0x1020005 gives 2 and alarm groups are limited to 0-255.
        /// </summary>
        public static int GetMELLALIOAlarmGroup(long pagUniqueKey)
        {
            return (int)((pagUniqueKey >> 16) & 0x000000FF);
        }

        /// <summary>
        /// The option bits of options that the feature mask flags selects; 0 when none is set.
        /// </summary>
        public static uint GetFeature(uint flags, uint options)
        {
            return flags & options;
        }

        /// <summary>
        /// Bit 0 is the least significant bit. C# masks an int shift count to five bits, so a
        /// bitPosition of 32 tests bit 0 again.
        /// </summary>
        public static bool IsBitSet(this int value, int bitPosition)
        {
            return ((value >> bitPosition) & 0x1) != 0;
        }

        /// <summary>
        /// For long, the shift count is masked to six bits, so a bitPosition of 64 tests bit 0.
        /// </summary>
        public static bool IsBitSet(this long value, int bitPosition)
        {
            return ((value >> bitPosition) & 0x1) != 0;
        }

        /// <summary>
        /// Hashes eight bytes in a fixed order. The year casts keep only the low 8 bits, so years
        /// that differ by 256 (2024 and 2280) produce the same checksum.
        /// </summary>
        public static string GenerateChecksum(HolidayData holidayData)
        {
            List<byte> byteList = new List<byte>()
            {
                holidayData.StartDay,
                holidayData.StartMonth,
                (byte)holidayData.StartYear,
                holidayData.EndDay,
                holidayData.EndMonth,
                (byte)holidayData.EndYear,
                holidayData.HolidayTypes,
                holidayData.Flags
            };

            return GenerateChecksum(byteList.ToArray());
        }

        /// <summary>
        /// Six bytes per segment, in list order, so reordering segments changes the checksum. Null
        /// data or null segments hash an empty array and give the SHA-256 of zero bytes.
        /// </summary>
        public static string GenerateChecksum(TimezoneData tzData)
        {
            List<byte> byteList = new List<byte>();

            if (tzData != null && tzData.Segments != null)
            {
                foreach (TimezoneSegment segment in tzData.Segments)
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

        /// <summary>
        /// BitConverter gives "AB-CD-..."; removing the dashes and lowercasing produces a
        /// 64-character lowercase hex string.
        /// </summary>
        public static string GenerateChecksum(byte[] input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(input);
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }

        public static string GetIpAddress(byte[] packet, ref int offset)
        {
            byte[] ipBytes = new byte[4];

            if (packet.Length > offset + 3)
            {
                ipBytes = packet.Skip(offset).Take(4).ToArray();
                offset += 4;
            }

            return new IPAddress(ipBytes).ToString();
        }

        /// <summary>
        /// A null filter returns null, not an empty list. Family values expand to all of their
        /// variants, POINT also takes VIRTUAL_POINT, and any other integer becomes a one-item list,
        /// even when it is not a defined DeviceType.
        /// </summary>
        public static List<DeviceType>? ConvertDeviceTypeFilter(int? deviceTypeFilter)
        {
            if (!deviceTypeFilter.HasValue)
            {
                return null;
            }

            DeviceType deviceType = (DeviceType)deviceTypeFilter.Value;
            List<DeviceType> deviceTypes = new List<DeviceType>();

            if (deviceType == DeviceType.SUPER_ALARM)
            {
                deviceTypes.Add(DeviceType.SUPERALARM);
                deviceTypes.Add(DeviceType.SUPERALARMV3);
                deviceTypes.Add(DeviceType.SUPERALARM8);
                deviceTypes.Add(DeviceType.SUPERALARM16);
                deviceTypes.Add(DeviceType.SUPER_ALARM16);
                deviceTypes.Add(DeviceType.SUPERALARM16V3);
            }
            else if (deviceType == DeviceType.SUPERPOINT_GROUP)
            {
                deviceTypes.Add(DeviceType.SUPERPOINT_GROUP_V1);
                deviceTypes.Add(DeviceType.SUPERPOINT_GROUP_V2);
                deviceTypes.Add(DeviceType.SUPERPOINT_GROUP_V3);
            }
            else if (deviceType == DeviceType.SUPERALARM32_GROUP)
            {
                deviceTypes.Add(DeviceType.SUPERALARM32_GROUP_V1);
                deviceTypes.Add(DeviceType.SUPERALARM32_GROUP_V2);
                deviceTypes.Add(DeviceType.SUPERALARM32_GROUP_V3);
            }
            else if (deviceType == DeviceType.POINT)
            {
                deviceTypes.Add(DeviceType.POINT);
                deviceTypes.Add(DeviceType.VIRTUAL_POINT);
            }
            else
            {
                deviceTypes.Add(deviceType);
            }

            return deviceTypes;
        }

        /// <summary>
        /// Scales 0..limit to 0..100, rounding half up: 128 of 255 gives 12800/255 = 50.2, plus
        /// 0.5, truncated to 50.
        /// </summary>
        public static int ConvertToPercentage(int value, int limit = 0xFF)
        {
            return (int)((value * 100.0) / limit + .5);
        }

        /// <summary>
        /// Truncates instead of rounding: 50% of 255 is 127.5 and gives 127. So 128 becomes 50% and
        /// then 127 again, and round trips do not always restore the original byte.
        /// </summary>
        public static int ConvertFromPercentage(int percentage, int limit = 0xFF)
        {
            return (int)(percentage * limit / 100.0);
        }

        /// <summary>
        /// Reads one byte (0-255) through the ref GetByte and scales it to 0-100 with the default
        /// 255 limit. A defaultValue used past the end is scaled as well.
        /// </summary>
        public static byte GetPercentageByte(this byte[] packet, ref int offset, byte defaultValue = 0)
        {
            return (byte)(ConvertToPercentage(GetByte(packet, ref offset, defaultValue)));
        }

        /// <summary>
        /// True only when both StartFloor and LastFloor are set and both are non-zero.
        /// </summary>
        public static bool IsHighLevelLiftConfigured(V8LiftData liftData)
        {
            return liftData != null && liftData.StartFloor != null && liftData.LastFloor != null &&
                liftData.StartFloor != null && (int?)liftData.StartFloor != 0 &&
                liftData.LastFloor != null && (int?)liftData.LastFloor != 0;
        }

        /// <summary>
        /// For group 16 the door number is returned unchanged; otherwise it becomes a 1-based index
        /// counted from the group's first door given by ServiceCoreConsts.NacStartDoorNo.
        /// </summary>
        public static int GetDoorIndexForNac(int doorNo, int dgpNo)
        {
            if(dgpNo == 16)
            {
                return doorNo;
            }
            int startDoorNo = ServiceCoreConsts.NacStartDoorNo(dgpNo);
            return doorNo - startDoorNo + 1;
        }

        /// <summary>
        /// Reverses GetDoorIndexForNac by adding the index to the group's first door minus one. It
        /// has no special case for group 16, so that group also goes through NacStartDoorNo.
        /// </summary>
        public static int GetDoorNoForNac(int doorIndex, int dgpNo)
        {
            int startDoorNo = ServiceCoreConsts.NacStartDoorNo(dgpNo);
            return startDoorNo + doorIndex - 1;
        }

        /// <summary>
        /// Builds "last first", or only the last name when the first name is empty, then cuts the
        /// result to 16 characters. A null last name with first name "X" gives " X" with a leading
        /// space, because null interpolates as empty.
        /// </summary>
        public static string BuildPanelUserName(string? firstName, string? lastName)
        {
            string name = string.IsNullOrEmpty(firstName) ? $"{lastName}" : $"{lastName} {firstName}";

            if (name.Length > 16)
            {
                name = name.Substring(0, 16);
            }

            return name;
        }

        public static bool IsValidEmail(string? email)
        {
            // Used as the MatchEvaluator: group 1 is the '@' and group 2 is the domain, which is
            // rejoined after ASCII conversion.
            string DomainMapper(Match match)
            {
                // IdnMapping class with default property values.
                IdnMapping idn = new IdnMapping();

                string domainName = idn.GetAscii(match.Groups[2].Value);
                return match.Groups[1].Value + domainName;
            }

            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                // Normalize the domain
                email = Regex.Replace(email, @"(@)(.+)$", DomainMapper,
                                    RegexOptions.None, TimeSpan.FromMilliseconds(200));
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
                return Regex.IsMatch(email,
                    @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
                    RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        public static bool IsNACModel(this PanelModel panelModel)
        {
            return panelModel == PanelModel.NETWORK_ACCESS_CONTROLLER || panelModel == PanelModel.NETWORK_ACCESS_CONTROLLER_TSLINK;
        }

        /// <summary>
        /// NAC models accept only the device types listed below. Every other model accepts all
        /// types except PIN and RAWPIN, which are allowed only on the one model checked in the else
        /// branch.
        /// </summary>
        public static bool IsSupportedConfig(this PanelModel panelModel, DeviceType deviceType)
        {
            if(IsNACModel(panelModel))
            {
                if(deviceType
                    ==DeviceType.READER||deviceType==DeviceType.SUPER_ALARM
                    ||deviceType==DeviceType.SUPER_ALARM16||deviceType==DeviceType.SUPERPOINT_GROUP_V3
                    ||deviceType==DeviceType.SUPERALARM32_GROUP_V3
                    ||deviceType==DeviceType.LIFT||deviceType==DeviceType.DOOR
                    ||deviceType == DeviceType.DOORV3
                    ||deviceType ==DeviceType.READER_V3
                    ||deviceType ==DeviceType.UNIVERSAL_READER
                    ||deviceType ==DeviceType.READER_TRISTATE
                    ||deviceType== DeviceType.READER_OFFLINE
                    ||deviceType== DeviceType.READER_INTELLIGENT
                    ||deviceType== DeviceType.READER_WIEGAND
                    ||deviceType== DeviceType.READER_WIEGAND_V2
                    ||deviceType==DeviceType.READER_INTELLIGENT_V2
                    ||deviceType==DeviceType.READER_INTELLIGENT_V3)
                    return true;
                else
                    return false;
            }
            else
            {
                // Only this model keeps PIN and RAWPIN; for every other non-NAC model they are
                // reported as unsupported.
                if (panelModel != PanelModel.HONEYWELL_SERIES_B)
                {
                    if (deviceType == DeviceType.PIN || deviceType == DeviceType.RAWPIN)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// True for null or empty input, or when no dot-separated part parses to a non-zero
        /// integer. "0.0.0.0.0.0.0" is null, and non-numeric parts are ignored, so "a.b" is also
        /// treated as null.
        /// </summary>
        public static bool IsNullCardData(string cardData)
        {
            if (string.IsNullOrEmpty(cardData))
            {
                return true;
            }

            foreach (string cardNumber in cardData.Split('.'))
            {
                if (Int32.TryParse(cardNumber, out int number))
                {
                    if (number != 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// An Unspecified kind is relabelled as UTC without shifting the clock value; a Local value
        /// is converted using the machine's time zone, and a UTC value comes back unchanged.
        /// </summary>
        public static DateTime? ConvertDatetimeToUtc(DateTime? dateTime)
        {
            if (dateTime != null)
            {
                if (dateTime.Value.Kind == DateTimeKind.Unspecified)
                {
                    dateTime = DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Utc);
                }
                else
                {
                    dateTime = dateTime.Value.ToUniversalTime();
                }
            }

            return dateTime;
        }
        
        /// <summary>
        /// Packs three 8-bit channels as 0xRRGGBB: rgb(236, 70, 70) gives 0xEC4646. Channels above
        /// 255 would overflow into the neighbouring channel.
        /// </summary>
        public static int rgb(int r, int g, int b)
        {
            return (r << 16) + (g << 8) + b;
        }        

        /// <summary>
        /// Built on the first call to GetPriorityColor and reused after that; keys 0-9 are priority
        /// bands, stored in pairs that share a colour.
        /// </summary>
        private static Dictionary<int, int> _alarmPriorityColors;
        public static int GetPriorityColor(int priority)
        {
            if (_alarmPriorityColors == null)
            {
                _alarmPriorityColors = new Dictionary<int, int>();
                _alarmPriorityColors[0] = rgb(236, 70, 70);
                _alarmPriorityColors[1] = rgb(236, 70, 70);
                _alarmPriorityColors[2] = rgb(255, 132, 50);
                _alarmPriorityColors[3] = rgb(255, 132, 50);
                _alarmPriorityColors[4] = rgb(0, 152, 255);
                _alarmPriorityColors[5] = rgb(0, 152, 255);
                _alarmPriorityColors[6] = rgb(162, 138, 233);
                _alarmPriorityColors[7] = rgb(162, 138, 233);
                _alarmPriorityColors[8] = rgb(216, 192, 69);
                _alarmPriorityColors[9] = rgb(216, 192, 69);
            }

            // Maps priority to a band of ten: 1-10 gives 0, 11-20 gives 1, and 91-100 gives 9. The
            // band wraps every 100, so 101 gives 0 again, and zero or negative priorities also
            // give 0.
            int ind = (priority > 0 ? ((priority - 1) / 10) % 10 : 0);
            if (_alarmPriorityColors.ContainsKey(ind))
                return _alarmPriorityColors[ind];
            else
                return 0;
        }

        /// <summary>
        /// Built on the first call and reused after that. Codes that are not listed return 0.
        /// </summary>
        private static Dictionary<EventCode, int> _eventCodeColors;
            public static int GetEventCodeColor(EventCode eventCode)
            {
                if (_eventCodeColors == null)
                {
                    _eventCodeColors = new Dictionary<EventCode, int>();
                    _eventCodeColors[EventCode.Alarm1Activated] = rgb(179, 48, 37);
                    _eventCodeColors[EventCode.Alarm4Activated] = rgb(179, 48, 37);
                    _eventCodeColors[EventCode.PreAlarm1Activated] = rgb(179, 48, 37);
                    _eventCodeColors[EventCode.Alarm1Reset] = rgb(139, 197, 63);
                    // Entries that copy another code's colour read a key that must already have
                    // been added above, or the indexer throws KeyNotFoundException; keep this
                    // order when adding to or moving entries.
                    _eventCodeColors[EventCode.BatteryFaultReset] = _eventCodeColors[EventCode.Alarm1Reset];
                    _eventCodeColors[EventCode.Alarm2Activated] = rgb(179, 48, 37);
                    _eventCodeColors[EventCode.BatteryFaultActivated] = _eventCodeColors[EventCode.Alarm2Activated];
                    _eventCodeColors[EventCode.PreAlarm2Activated] = rgb(240, 134, 80);
                    _eventCodeColors[EventCode.PreAlarmOpenDoorActivated] = rgb(204, 125, 49);
                    _eventCodeColors[EventCode.PreAlarm1Reset] = rgb(139, 197, 63);
                    _eventCodeColors[EventCode.OpenDoorTooLong] = rgb(27, 117, 187);
                    _eventCodeColors[EventCode.PreAlarm2Reset] = rgb(216, 192, 69);

                    _eventCodeColors[EventCode.Alarm3Activated] = rgb(139, 197, 63);
                    _eventCodeColors[EventCode.Alarm1Disabled] = rgb(139, 197, 63);

                    _eventCodeColors[EventCode.Alarm2Disabled] = rgb(27, 117, 187);
                    _eventCodeColors[EventCode.Alarm3Disabled] = _eventCodeColors[EventCode.Alarm2Activated];
                    _eventCodeColors[EventCode.HighLoadShed] = _eventCodeColors[EventCode.PreAlarmOpenDoorActivated];
                    _eventCodeColors[EventCode.HighLoadShedReset] = _eventCodeColors[EventCode.PreAlarm1Activated];
                    _eventCodeColors[EventCode.Alarm3Completed] = _eventCodeColors[EventCode.PreAlarmOpenDoorActivated];
                }

                if (_eventCodeColors.ContainsKey(eventCode))
                    return _eventCodeColors[eventCode];
                else
                    return 0;
            }

        /// <summary>
        /// The time until the next local midnight, based on DateTime.Now; at 22:15 it is about 1 h
        /// 45 min.
        /// </summary>
        public static TimeSpan GetTimeSpanForTomorrow()
        {
            DateTime tomorrow = DateTime.Now.AddDays(1);
            DateTime tomorrowMidnight = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, 00, 00, 00);
            TimeSpan timeUntil = tomorrowMidnight - DateTime.Now;

            return timeUntil;
        }

        /// <summary>
        /// major*100 + minor, so (2, 5) gives 205. A minor of 100 or more spills into the major:
        /// (1, 123) gives 223.
        /// </summary>
        public static int BuildVersionNumber(int vMajor, int vMinor)
        {
            return vMajor*100+vMinor;
        }

        /// <summary>
        /// Reverses BuildVersionNumber: 205 gives "2.5" (not "2.05") and 223 gives "2.23".
        /// </summary>
        public static string GetVersionString(int versionNumber)
        {
            return $"{versionNumber / 100}.{versionNumber % 100}";
        }        

        /// <summary>
        /// Puts UIDs into families by device type so that each family is split into consecutive
        /// runs separately, and a range never mixes families. The order of actions follows the
        /// dictionary's enumeration of the groups.
        /// </summary>
        public static IList<DeviceCommandAction> ParseUpdateStatusDeviceActions(IList<string> deviceUids)
        {
            List<DeviceCommandAction> actions = new List<DeviceCommandAction>();
            if (deviceUids != null && deviceUids.Count > 0)
            {
                Dictionary<DeviceType, List<string>> groups = new Dictionary<DeviceType, List<string>>();
                foreach (string deviceUid in deviceUids)
                {
                    DeviceType type = UidHelper.GetDeviceType(deviceUid);
                    // The family tests compare numeric enum ranges, so any DeviceType whose value
                    // falls between these bounds joins the family.
                    if (type >= DeviceType.SUPERALARM && type <= DeviceType.SUPER_ALARM16)
                    {
                        if (!groups.ContainsKey(DeviceType.SUPER_ALARM))
                        {
                            groups[DeviceType.SUPER_ALARM] = new List<string>();
                        }
                        groups[DeviceType.SUPER_ALARM].Add(deviceUid);
                    }
                    else if (type >= DeviceType.SUPERPOINT_GROUP_V1 && type <= DeviceType.SUPERPOINT_GROUP_V3)
                    {
                        if (!groups.ContainsKey(DeviceType.SUPERPOINT_GROUP))
                        {
                            groups[DeviceType.SUPERPOINT_GROUP] = new List<string>();
                        }
                        groups[DeviceType.SUPERPOINT_GROUP].Add(deviceUid);
                    }
                    else if (type >= DeviceType.SUPERALARM32_GROUP_V1 && type <= DeviceType.SUPERALARM32_GROUP_V3)
                    {
                        if (!groups.ContainsKey(DeviceType.SUPERALARM32_GROUP))
                        {
                            groups[DeviceType.SUPERALARM32_GROUP] = new List<string>();
                        }
                        groups[DeviceType.SUPERALARM32_GROUP].Add(deviceUid);
                    }
                    else
                    {
                        if (!groups.ContainsKey(type))
                        {
                            groups[type] = new List<string>();
                        }
                        groups[type].Add(deviceUid);
                    }
                }

                foreach (KeyValuePair<DeviceType, List<string>> entry in groups)
                {
                    IList<DeviceCommandAction> groupActions = BuildUpdateStatusDeviceActions(entry.Value);
                    actions.AddRange(groupActions);
                }
            }
                        
            return actions;
        }

        /// <summary>
        /// Sorts the UIDs as System.Version values, so each dotted component compares numerically
        /// (for example "1.10" after "1.9"); a UID that is not a dotted number makes Version.Parse
        /// throw. It then walks the sorted list, extending the current run while the device number
        /// grows by exactly one, so device numbers 3, 4, 5, 8 give ranges 3-5 and 8-8. A repeated
        /// number breaks the run.
        /// </summary>
        private static IList<DeviceCommandAction> BuildUpdateStatusDeviceActions(IList<string> deviceUids)
        {
            List<DeviceCommandAction> actions = new List<DeviceCommandAction>();
            if (deviceUids != null && deviceUids.Count > 0)
            {
                // The UIDs are re-rendered from Version, so the strings passed on can differ in
                // form from the input, for example with leading zeros removed.
                List<string> orderedUids = new List<Version>(deviceUids.Select(Version.Parse)).OrderBy(arg => arg).Select(arg => arg.ToString()).ToList();

                string uid1 = null;
                string uid2 = null;

                foreach (string orderedUid in orderedUids)
                {
                    
                    if (uid1 == null)
                    {
                        uid1 = orderedUid;
                        uid2 = uid1;
                    }
                    else if (UidHelper.GetDeviceNumber(orderedUid) == UidHelper.GetDeviceNumber(uid2) + 1)
                    {
                        uid2 = orderedUid;
                    }
                    else
                    {
                        DeviceCommandAction groupAction = CreateUpdateStatusGroupAction(uid1, uid2);
                        actions.Add(groupAction);

                        uid1 = orderedUid;
                        uid2 = uid1;
                    }
                }

                // Emits the last open run, which the loop never closes because no later UID breaks
                // it.
                if (uid1 != null)
                {
                    DeviceCommandAction groupAction = CreateUpdateStatusGroupAction(uid1, uid2);
                    actions.Add(groupAction);
                }
            }

            return actions;
        }

        /// <summary>
        /// A single device gives just DeviceUid. A range also carries its end UID as a DEVICE_UID
        /// extra parameter, which is attached only when start and end differ.
        /// </summary>
        public static DeviceCommandAction CreateUpdateStatusGroupAction(string start, string end)
        {
            DeviceCommandAction action = new DeviceCommandAction()
            {
                DeviceUid = start,
                ControlCommand = ControlCommand.UpdateStatus
            };

            if (start != end)
            {
                action.ExtraParameters = new List<ActionParameter>();
                action.ExtraParameters.Add(new ActionParameter()
                {
                    ActionParameterType = ActionParameterType.DEVICE_UID,
                    Value = end
                });
            }

            return action;
        }

        /// <summary>
        /// Removes every ~ ^ \ | { } and @ character and keeps the rest in order; null or empty
        /// input is returned as it is.
        /// </summary>
        public static string FilterTextString(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }
            List<char> exceptionList = new List<char> { '~', '^', '\\', '|', '{', '}', '@' };
            var filteredString = input.Where(x => !exceptionList.Contains(x));
            var filteredStringBuilder = new StringBuilder();
            foreach (var character in filteredString)
            {
                filteredStringBuilder.Append(character);
            }
            return filteredStringBuilder.ToString();
        }

        /// <summary>
        /// Filtering happens before the fixed-width write, so removed characters free space within
        /// maxLength instead of being counted against it.
        /// </summary>
        public static void AddStringWithFilter(this List<byte> payload, string str, int maxLength)
        {
            string result = FilterTextString(str);
            AddString(payload, result, maxLength);
        }
    }
}
