// Stand-in for the serial card programmer that ScpEngine (ScpComms/ScpSerialDriver) drives.
// It opens a pseudo terminal, prints (and links, if asked) the slave path for the ScpComms port
// setting, and answers the ScpProtocol frames: open connection, password update, hang-up, card
// and reader-configuration writes, settings, generic commands and polls. A written card comes
// back on the next poll, as a programmer reports it.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using ScpEngine.Utility;

namespace PanelStandIn;

internal sealed class ProgrammerStandIn
{
    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;
    private const byte Generic = (byte)ScpProtocol.MessageType.ProprietaryGenericApplication;

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);

    private readonly Queue<byte[]> _pendingReplies = new();
    private List<byte> _password;
    private byte[] _settings = { 0, 0, 0, 0, 0 };   // security codes 1-4, lock
    private byte[] _siteLimits = Array.Empty<byte>();

    public ProgrammerStandIn(string password)
    {
        _password = string.IsNullOrEmpty(password) ? null : ScpProtocol.ConvertStrToBCD(password, ScpProtocol.MaxConnectionPasswordLength);
    }

    public async Task RunAsync(string linkPath)
    {
        // A pseudo terminal takes the place of the serial line here: the engine opens the slave
        // path as its port, while this class reads and writes the master end.
        int fd = posix_openpt(O_RDWR | O_NOCTTY);
        if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
        {
            throw new IOException($"No pseudo terminal: errno {Marshal.GetLastWin32Error()}");
        }
        string slave = Marshal.PtrToStringAnsi(ptsname(fd));
        if (!string.IsNullOrEmpty(linkPath))
        {
            File.Delete(linkPath);
            File.CreateSymbolicLink(linkPath, slave);
        }
        Console.WriteLine($"Card programmer stand-in on {slave}{(string.IsNullOrEmpty(linkPath) ? "" : " (" + linkPath + ")")}");

        using var master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
        var buffer = new List<byte>();
        var chunk = new byte[512];
        while (true)
        {
            int read;
            try
            {
                read = await master.ReadAsync(chunk);
            }
            catch (IOException)
            {
                // no one has the slave open yet
                await Task.Delay(200);
                continue;
            }
            if (read == 0)
            {
                await Task.Delay(200);
                continue;
            }
            buffer.AddRange(chunk.Take(read));
            while (true)
            {
                var bytes = buffer.ToArray();
                var frame = ScpProtocol.ExtractPacket(bytes, bytes.Length, out int consumed);
                buffer.RemoveRange(0, Math.Min(consumed, buffer.Count));
                if (frame == null)
                {
                    break;
                }
                var reply = Answer(frame.ToArray());
                if (reply != null)
                {
                    await master.WriteAsync(reply);
                    await master.FlushAsync();
                }
            }
        }
    }

    private static byte[] Frame(ScpProtocol.ResponsePppp code, IList<byte> data = null)
    {
        var packet = new List<byte>();
        ScpProtocol.BuildHeader(packet, (ScpProtocol.ProtocolHeaderType)code);
        if (data != null)
        {
            packet.AddRange(data);
        }
        var crc = ScpProtocol.ComputeCRC(packet.ToArray());
        packet.Add((byte)crc);
        packet.Add((byte)(crc >> 8));
        ScpProtocol.AddSyncFollower(packet);
        return packet.ToArray();
    }

    private byte[] Answer(byte[] frame)
    {
        byte control = frame[(int)ScpProtocol.DataIndex.Control];
        if ((control & ScpProtocol.DirectionToDevice) == 0)
        {
            return null; // an echo of our own reply
        }
        if (control == (byte)ScpProtocol.ProtocolHeaderType.Poll)
        {
            return _pendingReplies.Count > 0 ? Frame(ScpProtocol.ResponsePppp.Data, _pendingReplies.Dequeue()) : Frame(ScpProtocol.ResponsePppp.Ack);
        }

        byte type = ScpProtocol.GetByte(frame, (int)ScpProtocol.DataIndex.MessageType, 0);
        int length = ScpProtocol.GetByte(frame, (int)ScpProtocol.DataIndex.Length, 0);
        var data = frame.Skip((int)ScpProtocol.DataIndex.Data).Take(length).ToList();
        switch ((ScpProtocol.MessageType)type)
        {
            case ScpProtocol.MessageType.OpenConnection:
                bool ok = _password == null || data.SequenceEqual(_password);
                Console.WriteLine(ok ? "Programmer connection opened" : "Programmer connection refused: wrong password");
                return Frame(ok ? ScpProtocol.ResponsePppp.Ack : ScpProtocol.ResponsePppp.Failed);
            case ScpProtocol.MessageType.UpdateConnectionPassword:
                _password = data;
                return Frame(ScpProtocol.ResponsePppp.Ack);
            case ScpProtocol.MessageType.Scp:
                return Frame(ScpProtocol.ResponsePppp.Ack);
            case ScpProtocol.MessageType.ProprietaryGenericApplication:
                return Frame(Apply(data));
            default:
                return Frame(ScpProtocol.ResponsePppp.Failed);
        }
    }

    private ScpProtocol.ResponsePppp Apply(List<byte> data)
    {
        byte operation = data.ElementAtOrDefault(0);
        if (data.Count == 1)
        {
            // generic command: 3 overwrite, 9 blank, 14 read settings, 15 cancel
            switch (operation)
            {
                case 14:
                    var settings = new List<byte> { (byte)ScpProtocol.CardProgResponseCode.ReadSetting, (byte)(_settings.Length + _siteLimits.Length) };
                    settings.AddRange(_settings);
                    settings.AddRange(_siteLimits);
                    Queue(settings);
                    break;
                case 15:
                    _pendingReplies.Clear();
                    break;
                default:
                    Queue(new List<byte> { (byte)ScpProtocol.CardProgResponseCode.OverWriteCard, 0 });
                    break;
            }
            return ScpProtocol.ResponsePppp.Ack;
        }

        switch (operation)
        {
            case (byte)ScpProtocol.CardProgOperation.WriteCard when data.ElementAtOrDefault(1) == (byte)ScpProtocol.CardProgOperation.WriteCardLength:
                // format, site (2), card (2): the card is written and reported on the next poll
                var card = new List<byte> { (byte)ScpProtocol.CardProgResponseCode.WriteCard, 5 };
                card.AddRange(data.Skip(2).Take(5));
                Queue(card);
                Console.WriteLine($"Card written: site {data[3] | (data[4] << 8)} number {data[5] | (data[6] << 8)}");
                break;
            case (byte)ScpProtocol.CardProgOperation.ReaderConfiguration:
                // reader option bytes and address come back as a read card
                var reader = new byte[16];
                reader[0] = (byte)ScpProtocol.CardProgResponseCode.ReadCard;
                reader[1] = 14;
                reader[6] = data.ElementAtOrDefault(3);
                reader[7] = data.ElementAtOrDefault(4);
                reader[15] = data.LastOrDefault();
                Queue(reader);
                break;
            case (byte)ScpProtocol.CardProgOperation.ReaderDefaultConfiguration:
                Queue(new List<byte> { (byte)ScpProtocol.CardProgResponseCode.OverWriteCard, 0 });
                break;
            case (byte)ScpProtocol.PasswordProtectedSiteOnly.PasswordCmd:
                _settings[4] = data.ElementAtOrDefault(1);
                break;
            case 8:
            case 10:
                // programmer configuration: length, 1, security codes 1-4, then site code limits
                _settings = data.Skip(3).Take(4).Append(_settings[4]).ToArray();
                _siteLimits = data.Skip(7).ToArray();
                break;
        }
        return ScpProtocol.ResponsePppp.Ack;
    }

    private void Queue(IList<byte> data)
    {
        _pendingReplies.Enqueue(new[] { Generic, (byte)data.Count }.Concat(data).ToArray());
    }
}
