/*
 * Checks the framing round trip and the field readers of the panel protocol. Frame builds a packet
 * with BuildHeader, ComputeCRC and AddSyncFollower, and the tests run it back through
 * ExtractPacket and read fields at fixed frame positions. Replies use the same framing, with the
 * reply code cast into the header type. The cases cover a whole frame, a short frame and a
 * corrupted frame, the enrolment reply layout, record 0x0F times, and which packets may be logged
 * with their content.
 */
using System.Text;
using quadavan.ServiceCore.Shared;
using ResponseCode = quadavan.Services.ResponseCode;
using Xunit;

namespace quadavan.Tests.Protocol;

public class TecomProtocolTests
{
    // Frames a message the way TcpConnection.SendPacketAsync does: header, data, CRC (low byte
    // first), then the sync followers.
    private static List<byte> Frame(TecomProtocol.ProtocolHeaderType type, byte msgNum, IEnumerable<byte> data)
    {
        var packet = new List<byte>();
        TecomProtocol.BuildHeader(packet, type, 0x1234, msgNum);
        packet.AddRange(data);
        ushort crc = TecomProtocol.ComputeCRC(packet.ToArray());
        packet.Add((byte)crc);
        packet.Add((byte)(crc >> 8));
        TecomProtocol.AddSyncFollower(packet);
        return packet;
    }

    private static byte[] Reply(TecomProtocol.ResponsePppp code, byte msgNum, params byte[] data)
    {
        // The reply code is put where the header type goes, by casting ResponsePppp to
        // ProtocolHeaderType, and GetResponseCode reads it back from there.
        return Frame((TecomProtocol.ProtocolHeaderType)code, msgNum, data).ToArray();
    }

    [Fact]
    public void Built_message_comes_back_whole_from_the_wire()
    {
        // An entity name record (0x98) whose name holds the sync byte 0x5E.
        var data = new List<byte> { (byte)TecomProtocol.Header.Chain, 0 };
        // After the type and length bytes come 0x28, a little-endian UInt16 whose high byte is the
        // sync byte, a name length of 5 and a name ending in '^'. The UInt16 is read at frame
        // offset 8 while it sits at data index 3, so data starts at frame offset 5.
        data.Add(0x28);
        TcUtility.AddUInt16(data, 0x5E07);
        data.Add(5);
        data.AddRange(Encoding.UTF8.GetBytes("Door^"));
        // The length byte counts what follows the type and length bytes: 1 + 2 + 1 + 5 = 9.
        data[1] = (byte)(data.Count - 2);
        var wire = Frame(TecomProtocol.ProtocolHeaderType.Encrypted, 7, data).ToArray();

        var frame = TecomProtocol.ExtractPacket(wire, wire.Length, out int eaten)!.ToArray();

        Assert.Equal(wire.Length, eaten);
        // Past the first byte, exactly two Sync bytes are on the wire, the two carried in the
        // data, yet the frame still reads both fields intact.
        Assert.Equal(2, wire.Skip(1).Count(b => b == TecomProtocol.Sync));
        Assert.Equal(7, TcUtility.GetByte(frame, 4));
        Assert.Equal(0x1234, TcUtility.GetUInt16(frame, 2));
        Assert.Equal(0x5E07, TcUtility.GetUInt16(frame, 8));
        Assert.Equal("Door^", TcUtility.GetName(frame, 11, frame[10]));
        // The extracted frame is header, data and CRC with the followers taken out, so its length
        // is exactly those three parts.
        Assert.Equal(frame.Length, data.Count + TecomProtocol.HeaderLength + TecomProtocol.CrcLength);
    }

    [Fact]
    public void Crc_is_ccitt_of_the_unstuffed_bytes()
    {
        // The nine ASCII digits are a common CRC check string. Pinning the result catches any
        // change to the polynomial, start value or bit order in ComputeCRC.
        Assert.Equal(0x29B1, TecomProtocol.ComputeCRC(Encoding.ASCII.GetBytes("123456789")));
    }

    [Fact]
    public void Reply_code_comes_from_the_control_byte()
    {
        var ack = Reply(TecomProtocol.ResponsePppp.Ack, 3);
        var busy = Reply(TecomProtocol.ResponsePppp.Busy, 3);
        var notOpen = Reply(TecomProtocol.ResponsePppp.ConnectionNotOpen, 3);

        Assert.Equal(ResponseCode.Ack, TecomProtocol.GetResponseCode(ack));
        Assert.Equal(ErrorCode.NoError, TecomProtocol.ConvertResponseCodeToErrorCode(TecomProtocol.GetResponseCode(ack)));
        Assert.Equal(ResponseCode.Busy, TecomProtocol.GetResponseCode(busy));
        // GetPpppResponse gives the raw control value, not the mapped ResponseCode.
        Assert.Equal(9, TecomProtocol.GetPpppResponse(notOpen));
        // A missing reply (null) goes through the same conversion and comes out as
        // CommandTimedout.
        Assert.Equal(ErrorCode.CommandTimedout, TecomProtocol.ConvertResponseCodeToErrorCode(TecomProtocol.GetResponseCode(null)));
    }

    [Fact]
    public void Enrolment_reply_is_read_at_its_positions()
    {
        // reply to the enrolment request (record type 0x92), laid out by frame position
        var rec = new byte[60];
        // Put takes frame positions and shifts them back by the header length into the record
        // buffer, so the offsets below match the Pos constants read afterwards.
        void Put(int framePos, params byte[] bytes) => bytes.CopyTo(rec, framePos - TecomProtocol.HeaderLength);
        const int serialLen = 4;
        // Record type 0x92 with length 58: the 60-byte buffer minus its type and length bytes.
        Put(5, 0x92, 58);
        Put(7, 2);                                  // path index (0 based)
        Put(8, 60, 0);                              // heartbeat timeout
        Put(10, 0x78, 0x56, 0x34, 0x12);            // account code
        Put(14, 16);                                // node type
        Put(15, Encoding.ASCII.GetBytes("1.2"));    // version text
        // The serial length byte at 38 is the only byte holding 4, and PosRecordIndex reads it.
        // Every field after the serial is found by adding this length.
        Put(38, serialLen, (byte)'9', (byte)'9', (byte)'9', (byte)'9');
        // 0x10, 0x27 read little-endian is 0x2710 = 10000, stored at 40 + 4 = 44.
        Put(40 + serialLen, 0x10, 0x27);            // event ack timeout 10000
        Put(44 + serialLen, 7, 0);                  // location timezone
        // A zero second-serial length at 50 puts the version bytes at 51 and 52.
        Put(46 + serialLen, 0, 2, 5);               // no second serial, version 2.5
        var wire = Reply(TecomProtocol.ResponsePppp.Command, 1, rec);
        var frame = TecomProtocol.ExtractPacket(wire, wire.Length, out _)!.ToArray();

        int recordIdx = TcUtility.GetByte(frame, TecomProtocol.PosRecordIndex);
        Assert.Equal(serialLen, recordIdx);
        // Multi-byte fields are little-endian: 78 56 34 12 reads as 0x12345678.
        Assert.Equal(0x12345678u, TcUtility.GetUInt32(frame, TecomProtocol.PosAccountCode));
        Assert.Equal(60, TcUtility.GetUInt16(frame, TecomProtocol.PosHearbeatTimeout));
        // The path byte is zero based, so a stored 2 is path 3.
        Assert.Equal(3, 1 + TcUtility.GetByte(frame, TecomProtocol.PosPathNumber));
        Assert.Equal(16, TcUtility.GetByte(frame, TecomProtocol.PosEnrolNodeType));
        // The version text is read over a width of 12 and stops at the first zero byte, giving
        // "1.2".
        Assert.Equal("1.2", TcUtility.GetName(frame, TecomProtocol.PosEnrolAppVersion, 12));
        Assert.Equal(10000, TcUtility.GetUInt16(frame, recordIdx + TecomProtocol.PosAckTimeout + 2));
        Assert.Equal(7, TcUtility.GetUInt16(frame, recordIdx + TecomProtocol.PosEnrolLocationTimezone));
        // Worked: 4 + 46 = 50 holds the second serial length 0, so the version is at 50 + 0 + 1 =
        // 51, and bytes 2 and 5 build 205.
        int versionOffset = recordIdx + 46 + TcUtility.GetByte(frame, recordIdx + 46) + 1;
        Assert.Equal(205, TcUtility.BuildVersionNumber(frame[versionOffset], frame[versionOffset + 1]));
    }

    [Fact]
    public void Short_frame_waits_for_the_rest()
    {
        // A reply that carries record 0x30 with a length of 3.
        var wire = Reply(TecomProtocol.ResponsePppp.Command, 4, 0x30, 3, 1, 0, 0);

        // With one byte missing, no frame comes back and eaten stays 0, so the partial bytes are
        // still there to be read once the rest arrives.
        Assert.Null(TecomProtocol.ExtractPacket(wire, wire.Length - 1, out int eaten));
        Assert.Equal(0, eaten);
        Assert.NotNull(TecomProtocol.ExtractPacket(wire, wire.Length, out eaten));
        Assert.Equal(wire.Length, eaten);
    }

    [Fact]
    public void Corrupt_frame_is_dropped_and_the_next_one_read()
    {
        var bad = Reply(TecomProtocol.ResponsePppp.Ack, 5);
        // Flipping one bit of a header byte breaks the frame's CRC.
        bad[3] ^= 0x01;
        var good = Reply(TecomProtocol.ResponsePppp.Ack, 6);
        // The buffer holds two stray bytes, then the corrupt frame, then a good one.
        var wire = new byte[] { 0x00, 0x11 }.Concat(bad).Concat(good).ToArray();

        // ExtractPacket passes over the stray bytes and the failed frame, returns the good frame
        // (message number 6) and consumes the whole buffer.
        var frame = TecomProtocol.ExtractPacket(wire, wire.Length, out int eaten);

        Assert.Equal(6, frame![4]);
        Assert.Equal(wire.Length, eaten);
        // On its own, the corrupt frame gives no frame.
        Assert.Null(TecomProtocol.ExtractPacket(bad, bad.Length, out eaten));
    }

    [Fact]
    public void Cos_frame_gives_its_time_and_type()
    {
        var when = new DateTime(2026, 3, 5, 14, 7, 9);
        // In record 0x0F the time field follows the type and length bytes, so it starts at frame
        // offset 7.
        var data = new List<byte> { 0x0F, 0 };
        data.AddRange(TecomProtocol.ConvertToChDatatime(when));
        data.Add(134);  // door unlocked
        data.Add(3);    // door 3
        data[1] = (byte)(data.Count - 2);
        var wire = Reply(TecomProtocol.ResponsePppp.Command, 9, data.ToArray());
        var cos = TecomProtocol.ExtractPacket(wire, wire.Length, out _)!.ToArray();

        Assert.Equal(when, cos.ExtractCosDateTime(7));
        Assert.Equal(134, TecomProtocol.ExtractCosType(cos));
        // Nine bytes end before the time field does, so the reader throws instead of returning a
        // partial time.
        Assert.Throws<ArgumentOutOfRangeException>(() => TecomProtocol.ExtractCosDateTime(cos.Take(9).ToArray()));
    }

    [Fact]
    public void Secrets_are_kept_out_of_the_log()
    {
        // The open-connection packet carries the password and must not be logged with its content.
        // A time record (0x18 with four data bytes) may be.
        var open = TecomProtocol.BuildOpenConnectionPacket(PanelModel.C10, "1234");
        var time = new List<byte> { 0x18, 4, 0, 0, 0, 0 };

        Assert.False(TecomProtocol.LogPacketContentAllowed(Frame(TecomProtocol.ProtocolHeaderType.Encrypted, 1, open)));
        Assert.True(TecomProtocol.LogPacketContentAllowed(Frame(TecomProtocol.ProtocolHeaderType.Encrypted, 1, time)));
    }
}
