/*
 * Round-trips the byte-level helpers of TcUtility: each test writes a field with an Add or Convert
 * call and reads it back with the matching Get call. It checks both the bytes and how far the ref
 * offset moves. Edge cases cover fields cut short by the packet end, an oversized pin, an
 * unparseable address and the NAC device rule, plus the SHA-256 checksum of a holiday.
 */
using System.Security.Cryptography;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.ServiceCoreShared;

public class TcUtilityTests
{
    [Fact]
    public void UInt16_is_written_little_endian_and_read_back_from_its_offset()
    {
        var payload = new List<byte> { 0xAA };
        TcUtility.AddUInt16(payload, 0x1234);
        TcUtility.AddInt32(payload, -2);

        // 0x1234 goes out as 34 12, and -2 goes out as FE FF FF FF in two's complement, both low
        // byte first.
        Assert.Equal(new byte[] { 0xAA, 0x34, 0x12, 0xFE, 0xFF, 0xFF, 0xFF }, payload);
        int offset = 1;
        // The ref overload moves the offset past the two bytes it read, from 1 to 3. GetInt takes
        // its offset by value.
        Assert.Equal(0x1234, TcUtility.GetUInt16(payload.ToArray(), ref offset));
        Assert.Equal(3, offset);
        Assert.Equal(-2, TcUtility.GetInt(payload.ToArray(), offset));
    }

    [Fact]
    public void UInt16_cut_short_by_the_packet_end_keeps_only_the_low_byte()
    {
        int offset = 1;
        // With only one byte left, the value is that byte alone and the offset moves past it, from
        // 1 to 2.
        Assert.Equal(0x34, TcUtility.GetUInt16(new byte[] { 0x00, 0x34 }, ref offset));
        Assert.Equal(2, offset);
    }

    [Fact]
    public void String_field_is_padded_or_cut_to_its_width_and_read_back_to_the_first_nul()
    {
        var payload = new List<byte>();
        TcUtility.AddString(payload, "Door 1", 8);
        TcUtility.AddString(payload, "Front entrance", 5);

        // 8 + 5 = 13: the short name is zero padded to its width and the long one is cut at five
        // characters.
        Assert.Equal(13, payload.Count);
        Assert.Equal(new byte[] { 0, 0 }, payload.GetRange(6, 2));
        Assert.Equal("Door 1", TcUtility.GetName(payload.ToArray(), 0, 8));
        Assert.Equal("Front", TcUtility.GetName(payload.ToArray(), 8, 5));
    }

    [Fact]
    public void Pin_goes_to_bcd_with_the_first_digit_in_the_low_nibble_and_reads_back()
    {
        var bcd = TcUtility.ConvertStrToBCD("12345", 6);

        // Digits pair into bytes with the first digit in the low nibble: 1,2 gives 0x21 and 3,4
        // gives 0x43. The odd 5 gets a zero high nibble.
        Assert.Equal(new byte[] { 0x21, 0x43, 0x05 }, bcd);
        var packet = bcd.Concat(new byte[] { 0, 0 }).ToArray();
        int offset = 0;
        Assert.Equal("12345", TcUtility.GetBCDPin(packet, ref offset, 5));
        // Five digits take three bytes, so the offset ends at 3.
        Assert.Equal(3, offset);
    }

    [Fact]
    public void Pin_field_with_more_than_ten_digits_is_skipped_empty()
    {
        var field = new byte[] { 0x21, 0x43, 0, 0, 0, 11, 0x99 };
        int offset = 0;

        // With the default width, the field is five BCD bytes followed by a digit count. A count
        // of 11 is more than those ten digits, so the pin is empty, yet the offset passes all six
        // bytes and leaves 0x99 unread.
        Assert.Equal(string.Empty, TcUtility.GetBCDPin(field, ref offset));
        Assert.Equal(6, offset);
    }

    [Fact]
    public void Ip_address_round_trips_and_bad_input_gives_zeros()
    {
        var payload = new List<byte>();
        TcUtility.AddIPAddress(payload, "192.168.10.20");
        TcUtility.AddIPAddress(payload, "not an address");

        int offset = 0;
        Assert.Equal("192.168.10.20", TcUtility.GetIpAddress(payload.ToArray(), ref offset));
        // An address that does not parse is written as four zero bytes, so each read takes four
        // bytes and the offset ends at 8.
        Assert.Equal("0.0.0.0", TcUtility.GetIpAddress(payload.ToArray(), ref offset));
        Assert.Equal(8, offset);

        int shortOffset = 0;
        // Fewer than four bytes give zeros and leave the offset where it was.
        Assert.Equal("0.0.0.0", TcUtility.GetIpAddress(new byte[] { 10, 0, 0 }, ref shortOffset));
        Assert.Equal(0, shortOffset);
    }

    [Fact]
    public void Holiday_checksum_is_the_sha256_of_its_fields_and_follows_every_change()
    {
        var holiday = new HolidayData { StartDay = 25, StartMonth = 12, StartYear = 2026, EndDay = 26, EndMonth = 12, EndYear = 2026, HolidayTypes = 1, Flags = 0 };
        // Only the low byte of each year is among the eight hashed bytes, and the hex is lower
        // case.
        var expected = Convert.ToHexString(SHA256.HashData(new byte[] { 25, 12, 2026 & 0xFF, 26, 12, 2026 & 0xFF, 1, 0 })).ToLower();

        var checksum = TcUtility.GenerateChecksum(holiday);
        holiday.Flags = 1;

        Assert.Equal(expected, checksum);
        // Changing a single flag must change the checksum.
        Assert.NotEqual(checksum, TcUtility.GenerateChecksum(holiday));
    }

    [Fact]
    public void Nac_device_number_round_trips_and_a_zero_low_word_of_type_3_is_sent_as_1()
    {
        var payload = new List<byte>();
        TcUtility.AddNacDevice(payload, 0x01021234);
        TcUtility.AddNacDevice(payload, 0x03020000);

        Assert.Equal(0x01021234u, TcUtility.GetUInt32NacDevice(payload.ToArray(), 0));
        // A top byte of 3 with a zero low word is written with low word 1, so it reads back as
        // 0x03020001. The value with top byte 1 comes back unchanged.
        Assert.Equal(0x03020001u, TcUtility.GetUInt32NacDevice(payload.ToArray(), 4));
    }
}
