/*
 * Tests ScpSerialDriver against a Linux pseudo terminal: the driver's SerialPort opens the slave
 * side, and the test acts as the programmer on the master side. Each test first starts the
 * blocking driver call on a worker task. It then reads the request with ReadFrame, answers with
 * Reply or raw Write, and finally awaits the driver's result. ReadFrame and Reply use the driver's
 * own ScpProtocol framing, so framing and CRC rules agree on both ends. RecordingLog keeps every
 * log message and comm state the driver reports, in call order.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using ScpEngine;
using ScpEngine.Messages;
using ScpEngine.Utility;
using Xunit;

namespace quadavan.Tests.ServiceCoreShared;

/// <summary>
/// Drives the card programmer serial driver over a pseudo terminal; the test plays the programmer
/// on the master side.
/// </summary>
public sealed class ScpSerialDriverTests : IDisposable
{
    private readonly PseudoTerminal _pty = new();
    private readonly RecordingLog _log = new();
    private readonly SerialPort _port;
    private readonly ScpSerialDriver _driver;

    public ScpSerialDriverTests()
    {
        // The port is built on the pseudo terminal's slave path at 4800 baud, 8 data bits and no
        // parity, and is handed to the driver unopened.
        _port = new SerialPort(_pty.SlavePath, 4800, Parity.None, 8);
        _driver = new ScpSerialDriver(_log, _port, "1234");
    }

    public void Dispose()
    {
        _port.Dispose();
        _pty.Dispose();
    }

    [Fact]
    public async Task Write_card_sends_site_and_card_low_byte_first_and_succeeds_on_ack()
    {
        // The driver call runs on a worker task because it blocks until a reply is read, and the
        // test thread must stay free to read the request and answer it.
        var result = Task.Run(() => _driver.WriteCard(new WriteCardMsg { CardFormat = CardFormat.Wiegand26Bit, SiteCode = 300, CardNumber = 0x1234 }));

        var request = _pty.ReadFrame();
        _pty.Reply(ScpProtocol.ResponsePppp.Ack);

        Assert.Equal((byte)ScpProtocol.ProtocolHeaderType.Command, request[1]);
        // Skip(3) drops Sync, control byte and message number, and SkipLast(2) drops the CRC. Site
        // 300 is 0x012C and goes out as 0x2C, 0x01; card 0x1234 goes out as 0x34, 0x12.
        Assert.Equal(new byte[] { 121, 13, 1, 11, 1, 0x2C, 0x01, 0x34, 0x12, 0, 0, 0, 0, 0, 0 }, request.Skip(3).SkipLast(2).ToArray());
        Assert.True(await result);
    }

    [Fact]
    public async Task Poll_turns_a_card_written_reply_into_the_card_as_json()
    {
        var result = Task.Run(() => _driver.PollForResponse());

        var poll = _pty.ReadFrame();
        // The reply data carries the site and card in the same low-byte-first order as a write
        // request, so the driver must rebuild 300 and 0x1234 from it.
        _pty.Reply(ScpProtocol.ResponsePppp.Data, 121, 7, (byte)ScpProtocol.CardProgResponseCode.WriteCard, 5, 1, 0x2C, 0x01, 0x34, 0x12);

        var response = await result;
        // A poll frame starts with Sync, the Poll header type and message number 0.
        Assert.Equal(new byte[] { ScpProtocol.Sync, (byte)ScpProtocol.ProtocolHeaderType.Poll, 0 }, poll.Take(3));
        Assert.NotNull(response);
        Assert.Equal((int)ScpResponseStatus.OperationOk, response.ResponseCode);
        var card = JsonSerializer.Deserialize<WriteCardMsg>(response.Result);
        Assert.Equal(CardFormat.Wiegand26Bit, card.CardFormat);
        Assert.Equal(300, card.SiteCode);
        Assert.Equal(0x1234, card.CardNumber);
    }

    [Fact]
    public async Task A_reply_with_a_bad_crc_is_dropped_and_the_next_good_one_is_taken()
    {
        var result = Task.Run(() => _driver.SendGenericCommand((byte)RequestType.CancelOperation));

        _pty.ReadFrame();
        // The first reply fails its CRC check, so the driver must discard it and keep reading;
        // only the Ack after it decides the result.
        _pty.Reply(ScpProtocol.ResponsePppp.Nak, corruptCrc: true);
        _pty.Reply(ScpProtocol.ResponsePppp.Ack);

        Assert.True(await result);
    }

    [Fact]
    public async Task A_reply_with_a_bad_crc_alone_fails_the_command()
    {
        var result = Task.Run(() => _driver.SendGenericCommand((byte)RequestType.CancelOperation));

        _pty.ReadFrame();
        // Nothing follows the corrupted Ack, so the driver has no valid reply and the command
        // returns false.
        _pty.Reply(ScpProtocol.ResponsePppp.Ack, corruptCrc: true);

        Assert.False(await result);
    }

    [Fact]
    public async Task A_reply_too_short_for_a_header_fails_the_command()
    {
        var result = Task.Run(() => _driver.SendGenericCommand((byte)RequestType.BlankCard));

        _pty.ReadFrame();
        // Only two bytes are sent, Sync and Ack, with no message number or CRC, which is shorter
        // than a full reply header.
        _pty.Write(new byte[] { ScpProtocol.Sync, (byte)ScpProtocol.ResponsePppp.Ack });

        Assert.False(await result);
    }

    [Fact]
    public async Task A_reply_that_comes_before_the_request_is_fully_written_is_taken()
    {
        // larger than the terminal's buffer: the write ends only once the programmer reads it, after its reply
        var result = Task.Run(() => _driver.SendPacket(new byte[100000]));

        // The pauses let the driver block inside its large write before the reply arrives.
        // ReadFrame then drains the request, which lets the write finish.
        Thread.Sleep(300);
        _pty.Reply(ScpProtocol.ResponsePppp.Ack);
        Thread.Sleep(300);
        _pty.ReadFrame();

        Assert.NotNull(await result);
    }

    [Fact]
    public async Task Keep_alive_is_lost_when_the_programmer_answers_protocol_mismatch()
    {
        var result = Task.Run(() => _driver.KeepAlive());

        _pty.ReadFrame();
        // A ConnectionNotOpen reply makes KeepAlive return false rather than true.
        _pty.Reply(ScpProtocol.ResponsePppp.ConnectionNotOpen);

        Assert.False(await result);
    }

    [Fact]
    public void A_port_that_cannot_open_is_logged_and_puts_the_link_in_error()
    {
        var log = new RecordingLog();
        using var missing = new SerialPort("/dev/quadavan-no-such-port");

        // Opening the port fails inside the constructor, before any call, because the asserts
        // below run with no further setup.
        var driver = new ScpSerialDriver(log, missing, null);

        Assert.Contains(CommState.Error, log.States);
        Assert.Contains(log.Messages, m => m.Contains("/dev/quadavan-no-such-port"));
        // With the port unopened, SendPacket returns null even when no response is awaited.
        Assert.Null(driver.SendPacket(new byte[] { 121, 1, 15 }, skipResponse: true));
    }

    /// <summary>
    /// Keeps everything in plain lists with no locking; the tests read them only after the driver
    /// call has ended.
    /// </summary>
    private sealed class RecordingLog : IScpLog
    {
        public List<string> Messages { get; } = new();
        public List<CommState> States { get; } = new();
        public void LogMessage(string msg, LogType logType) => Messages.Add(msg);
        public void SetCommState(CommState commsState) => States.Add(commsState);
    }

    /// <summary>
    /// A Linux pseudo terminal: the driver opens the slave as its serial port, the test reads and
    /// writes the master.
    /// </summary>
    private sealed class PseudoTerminal : IDisposable
    {
        /// <summary>
        /// Linux open flags for posix_openpt: read and write access, and do not make the terminal
        /// the process's controlling terminal.
        /// </summary>
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private readonly FileStream _master;
        /// <summary>
        /// Bytes read from the master but not yet used as a frame; leftovers stay here for the next
        /// ReadFrame call.
        /// </summary>
        private readonly List<byte> _pending = new();

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);

        public PseudoTerminal()
        {
            // posix_openpt, grantpt and unlockpt must all succeed, in this order, before the slave
            // side can be opened by path.
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new InvalidOperationException("no pseudo terminal: errno " + Marshal.GetLastWin32Error());
            SlavePath = Marshal.PtrToStringAnsi(ptsname(fd));
            // A buffer size of 1 means reads return bytes as soon as the terminal has them. The
            // owned handle closes the descriptor when the stream is disposed.
            _master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
        }

        public string SlavePath { get; }

        /// <summary>
        /// Reads the next whole frame the driver sends and returns it without followers.
        /// </summary>
        public byte[] ReadFrame()
        {
            var read = Task.Run(() =>
            {
                var buffer = new byte[256];
                while (true)
                {
                    // ExtractPacket reports in consumed how many leading bytes it used up, so
                    // those are dropped whether or not a whole frame was found.
                    var packet = ScpProtocol.ExtractPacket(_pending.ToArray(), _pending.Count, out int consumed);
                    _pending.RemoveRange(0, consumed);
                    if (packet != null)
                        return packet.ToArray();
                    // This blocks until the driver writes something; the loop then tries to
                    // extract a frame again from the larger buffer.
                    int n = _master.Read(buffer, 0, buffer.Length);
                    _pending.AddRange(buffer.Take(n));
                }
            });
            // After 5 seconds without a whole frame the test fails, while the reading task stays
            // blocked in Read.
            Assert.True(read.Wait(5000), "no frame from the driver");
            return read.Result;
        }

        public void Reply(ScpProtocol.ResponsePppp pppp, params byte[] data) => Reply(pppp, false, data);

        /// <summary>
        /// Sends a reply frame: Sync, the pppp code as control byte, message number 0, the data
        /// and the CRC, with followers after inner Syncs.
        /// </summary>
        public void Reply(ScpProtocol.ResponsePppp pppp, bool corruptCrc, params byte[] data)
        {
            var frame = new List<byte> { ScpProtocol.Sync, (byte)pppp, 0 };
            frame.AddRange(data);
            // The CRC covers Sync, control byte, message number and data, and is computed before
            // any followers are added.
            var crc = ScpProtocol.ComputeCRC(frame.ToArray());
            if (corruptCrc)
                crc ^= 0x0101;
            // The CRC is appended low byte first; with a CRC of 0xABCD the frame ends 0xCD, 0xAB.
            frame.Add((byte)crc);
            frame.Add((byte)(crc >> 8));
            // Followers are added after the CRC, so a CRC byte equal to Sync also gets one.
            ScpProtocol.AddSyncFollower(frame);
            Write(frame.ToArray());
        }

        /// <summary>
        /// Writes after a short pause: on a real line the request takes milliseconds to cross at
        /// 4800 baud before the programmer can answer, and the driver only starts waiting for the
        /// reply once its request is written.
        /// </summary>
        public void Write(byte[] bytes)
        {
            Thread.Sleep(20);
            _master.Write(bytes, 0, bytes.Length);
            _master.Flush();
        }

        public void Dispose() => _master.Dispose();
    }
}
