// Stand-in for the security panel (controller) that the comms service talks to over TCP.
// It listens on 127.0.0.1, keeps one controller's configuration, users, names and door/input
// states in memory, answers the frames that TcpConnection and the RetrieveConfig, SendConfig,
// RecallStatus and control commands send (framed and parsed with the same TecomProtocol and
// TcUtility), and sends a change-of-state (COS) frame when a door or input changes.
//
// Usage: PanelStandIn [--port 3001] [--password 1234] [--account 1] [--model 16] [--path 0]
//                     [--heartbeat 60] [--key <encryption key>]
// Console (stdin): "door <n> lock|unlock", "input <n> alarm|restore", "state".
// With --programmer [link path] [--programmer-password 1234] it plays the serial card programmer
// on a pseudo terminal instead (ProgrammerStandIn.cs).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using quadavan.ServiceCore.Shared;
using Protocol = quadavan.Services.Protocol;

namespace PanelStandIn;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var options = Options.Parse(args);
        if (options.Programmer != null)
        {
            await new ProgrammerStandIn(options.ProgrammerPassword).RunAsync(options.Programmer);
            return;
        }
        var panel = new Panel(options);
        var listener = new TcpListener(IPAddress.Loopback, options.Port);
        listener.Start();
        Console.WriteLine($"Panel stand-in listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        _ = Task.Run(() => panel.ReadConsoleAsync(Console.In));

        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync();
            Console.WriteLine($"Connected: {client.Client.RemoteEndPoint}");
            await panel.ServeAsync(client.GetStream());
            Console.WriteLine("Disconnected");
        }
    }
}

internal sealed class Options
{
    public int Port = 3001;
    public string Password = "";
    public uint Account = 1;
    public byte Model = (byte)PanelModel.C10;
    public byte PathIndex = 0;
    public ushort Heartbeat = 60;
    public string Key = "";
    public string Programmer;          // card programmer mode; the path to link the pseudo terminal to ("" for none)
    public string ProgrammerPassword = "";

    public static Options Parse(string[] args)
    {
        var o = new Options();
        if (int.TryParse(Environment.GetEnvironmentVariable("PANEL_STANDIN_PORT"), out int envPort))
        {
            o.Port = envPort;
        }
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--port": o.Port = int.Parse(value); i++; break;
                case "--password": o.Password = value; i++; break;
                case "--account": o.Account = uint.Parse(value); i++; break;
                case "--model": o.Model = byte.Parse(value); i++; break;
                case "--path": o.PathIndex = byte.Parse(value); i++; break;
                case "--heartbeat": o.Heartbeat = ushort.Parse(value); i++; break;
                case "--key": o.Key = value; i++; break;
                case "--programmer": o.Programmer = value.StartsWith("--") ? "" : value; if (!value.StartsWith("--")) i++; break;
                case "--programmer-password": o.ProgrammerPassword = value; i++; break;
                default:
                    if (int.TryParse(args[i], out int port)) o.Port = port;
                    break;
            }
        }
        return o;
    }
}

internal sealed class Panel
{
    // message types the stand-in answers itself; any other type is kept as a configuration record
    private const byte ConnectionControl = (byte)TecomProtocol.Header.ConnectionControl;
    private const byte Request = (byte)TecomProtocol.CommandPppp.Request;
    private const byte EntityName = (byte)TecomProtocol.Header.Chain;
    private const byte Enrolment = (byte)TecomProtocol.ProtocolHeaderType.Enrolment;
    private const byte PrivilegedConfig = (byte)TecomProtocol.SubCommandPppp.PrivilegedConfig;
    private const byte CommsPath = (byte)TecomProtocol.Header.CommsPathSetup;
    private const byte Repeat = TecomProtocol.ApplicationCommand;
    private const byte UserRecord = (byte)TecomProtocol.Header.DownUserData;
    private const byte UserRetrieve = (byte)TecomProtocol.Header.RetrieveUsers;
    private const byte DoorStatus = (byte)TecomProtocol.Header.RecallDoorStatus;
    private const byte InputStatus = (byte)TecomProtocol.Header.RequestAllInputStatus;
    private const byte InputControl = (byte)quadavan.ServiceCore.Shared.Protocol.DataMessageIds.HeaderMessage;
    private const byte Cos = (byte)TecomProtocol.Header.CosEvent;

    // record types whose first data byte is a sub-header and whose record number follows it
    private static readonly HashSet<byte> SubHeaderTypes = new() { 0x40, 0xA2, 0xA3, 0xA4, 0xA8 };
    // record types numbered with two bytes, low first
    private static readonly HashSet<byte> DoubleByteTypes = new() { 0x17, 0x1D, 0x30, 0x3E };
    // status-recall types other than doors and inputs: answered with a plain acknowledge
    private static readonly HashSet<byte> StatusTypes = new()
    {
        (byte)TecomProtocol.Header.RecallAreaStatus, (byte)TecomProtocol.Header.RecallDgpStatus,
        (byte)TecomProtocol.Header.FloorStatusRequest, (byte)TecomProtocol.Header.RecallPathStatus,
        (byte)TecomProtocol.Header.RecallAutomationStatus, (byte)TecomProtocol.Header.CheckControllerStatus,
    };

    private const int CosUnlocked = 134, CosLocked = 135, CosInputAlarm = 0, CosInputRestored = 2,
        CosInputIsolated = 6, CosInputDeisolated = 7;

    private readonly Options _options;
    private readonly object _lock = new();
    // (type, unit, sub-header) -> record number -> record data (what follows the length byte)
    private readonly Dictionary<(byte Type, string Unit, int Sub), SortedDictionary<int, byte[]>> _records = new();
    private readonly Dictionary<(byte Entity, int No), string> _names = new();
    private readonly Dictionary<int, bool> _doorLocked = new();
    private readonly Dictionary<int, byte> _inputStatus = new();   // low 3 bits: 0 sealed, 1 alarm, 4 isolated
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Stream _stream;
    private byte[] _key;
    private byte[] _oldKey;
    private byte _cosMsgNum = 0x80;

    public Panel(Options options)
    {
        _options = options;
        _key = string.IsNullOrEmpty(options.Key) ? null : KeyBytes(options.Key);
    }

    private static byte[] KeyBytes(string key)
    {
        // as TcpConnection.UpdateEncrytionKey: UTF-8 bytes, cut or zero-padded to 32
        var result = new byte[32];
        var bytes = Encoding.UTF8.GetBytes(key);
        Array.Copy(bytes, result, Math.Min(bytes.Length, result.Length));
        return result;
    }

    #region Connection

    public async Task ServeAsync(Stream stream)
    {
        _stream = stream;
        var wire = new List<byte>();
        var plain = new List<byte>();
        var buffer = new byte[4096];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                wire.AddRange(buffer.Take(read));
                if (_key == null)
                {
                    plain.AddRange(wire);
                    wire.Clear();
                }
                else
                {
                    DecryptBlocks(wire, plain);
                }

                while (true)
                {
                    var bytes = plain.ToArray();
                    var frame = TecomProtocol.ExtractPacket(bytes, bytes.Length, out int eaten);
                    if (frame == null)
                    {
                        break;
                    }
                    plain.RemoveRange(0, eaten);
                    await HandleFrameAsync(frame.ToArray());
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            _stream = null;
        }
    }

    /// <summary>Encrypted frames: 16-byte IV, payload length (high byte first), AES-CBC blocks.</summary>
    private void DecryptBlocks(List<byte> wire, List<byte> plain)
    {
        while (wire.Count > 18)
        {
            int len = (wire[16] << 8) | wire[17];
            int whole = (len + 15) / 16 * 16 + 18;
            if (wire.Count < whole)
            {
                return;
            }
            var iv = wire.Take(16).ToArray();
            var cipher = wire.Skip(18).Take(whole - 18).ToArray();
            wire.RemoveRange(0, whole);
            var data = Decrypt(cipher, _key, iv);
            if (data[0] != TecomProtocol.Sync && _oldKey != null)
            {
                data = Decrypt(cipher, _oldKey, iv);
            }
            plain.AddRange(data.Take(len));
        }
    }

    private static byte[] Decrypt(byte[] cipher, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(cipher, iv, PaddingMode.None);
    }

    private byte[] Encrypt(byte[] data)
    {
        if (_key == null)
        {
            return data;
        }
        var padded = new byte[(data.Length + 15) / 16 * 16];
        data.CopyTo(padded, 0);
        var iv = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = _key;
        var cipher = aes.EncryptCbc(padded, iv, PaddingMode.None);
        return iv.Concat(new[] { (byte)(data.Length >> 8), (byte)data.Length }).Concat(cipher).ToArray();
    }

    private async Task SendAsync(TecomProtocol.ResponsePppp code, byte msgNum, IList<byte> data = null)
    {
        var packet = new List<byte>();
        TecomProtocol.BuildHeader(packet, (TecomProtocol.ProtocolHeaderType)code, _options.Account, msgNum);
        if (data != null)
        {
            packet.AddRange(data);
        }
        ushort crc = TecomProtocol.ComputeCRC(packet.ToArray());
        packet.Add((byte)crc);
        packet.Add((byte)(crc >> 8));
        TecomProtocol.AddSyncFollower(packet);

        var stream = _stream;
        if (stream == null)
        {
            return;
        }
        await _writeLock.WaitAsync();
        try
        {
            var bytes = Encrypt(packet.ToArray());
            await stream.WriteAsync(bytes);
            await stream.FlushAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    #endregion

    #region Requests

    private async Task HandleFrameAsync(byte[] frame)
    {
        byte control = frame[1];
        byte msgNum = frame[4];
        if ((control & TecomProtocol.DirectionToPanel) == 0)
        {
            return; // not from the host
        }
        if ((control & 0x07) == 0x04)
        {
            // null poll: a ping, or the acknowledge of a COS (then nothing is answered)
            if ((control & TecomProtocol.AckCosBit) == 0)
            {
                await SendAsync(TecomProtocol.ResponsePppp.Ack, msgNum);
            }
            return;
        }

        var data = frame.Skip(TecomProtocol.HeaderLength).Take(frame.Length - TecomProtocol.HeaderLength - TecomProtocol.CrcLength).ToList();
        string unit = "";
        while (data.Count >= 3 && (data[0] == (byte)TecomProtocol.Header.UNIT_SHELL || data[0] == (byte)TecomProtocol.Header.RS485_UNIT_SHELL))
        {
            unit += $"{data[0]:X2}{data[2]:X2}";
            data.RemoveRange(0, 3);
        }
        if (data.Count < 2)
        {
            await SendAsync(TecomProtocol.ResponsePppp.Ack, msgNum);
            return;
        }
        byte type = data[0];
        var body = data.Skip(2).Take(data[1]).ToList();

        switch (type)
        {
            case Request:
                await AnswerRequestAsync(msgNum, unit, body);
                break;
            case ConnectionControl:
                await OpenConnectionAsync(msgNum, body);
                break;
            case EntityName:
                StoreName(body);
                await SendAsync(TecomProtocol.ResponsePppp.Ack, msgNum);
                break;
            case Protocol.CommandTc:
                await SendAsync(TecomProtocol.ResponsePppp.Ack, msgNum);
                await ControlDoorAsync(body);
                break;
            case InputControl:
                await SendAsync(TecomProtocol.ResponsePppp.Ack, msgNum);
                await ControlInputAsync(body);
                break;
            case DoorStatus:
                await SendAsync(TecomProtocol.ResponsePppp.Command, msgNum, DoorStatusReply(body));
                break;
            case InputStatus:
                await SendAsync(TecomProtocol.ResponsePppp.Command, msgNum, InputStatusReply(body));
                break;
            case Repeat:
                // repeat data: record type, record length, then the records
                for (int i = 2; body.Count >= 2 && body[1] > 0 && i + body[1] <= body.Count; i += body[1])
                {
                    StoreRecord(body[0], unit, body.GetRange(i, body[1]));
                }
                await SendAsync(TecomProtocol.ResponsePppp.Ack, msgNum);
                break;
            default:
                if (!StatusTypes.Contains(type) && !IsCommandOnly(type))
                {
                    StoreRecord(type, unit, body);
                }
                await SendAsync(TecomProtocol.ResponsePppp.Ack, msgNum);
                if (type == CommsPath)
                {
                    ChangeKeyIfOwnPath(body);
                }
                break;
        }
    }

    // time sync, system actions, memory queries and the other control messages carry no record
    private static bool IsCommandOnly(byte type)
    {
        return type == (byte)TecomProtocol.Header.KeepAlive || type == (byte)TecomProtocol.Header.SystemAction
            || type == 0x03 || type == 0x7A || type == 0xAD || type == Protocol.CommandRb || type == Protocol.CommandRbV2
            || type == (byte)quadavan.ServiceCore.Shared.Protocol.DataMessageIds.EdkDgpSystem
            || type == (byte)quadavan.ServiceCore.Shared.Protocol.DataMessageIds.ControlRelayOutput
            || type == (byte)quadavan.ServiceCore.Shared.Protocol.DataMessageIds.EventGenerate;
    }

    private async Task OpenConnectionAsync(byte msgNum, List<byte> body)
    {
        // open, node type, password length, password
        string password = body.Count >= 3 ? Encoding.ASCII.GetString(body.Skip(3).Take(body[2]).ToArray()) : "";
        bool ok = string.IsNullOrEmpty(_options.Password) || password == _options.Password;
        Console.WriteLine(ok ? "Connection opened" : "Connection refused: wrong security password");
        await SendAsync(ok ? TecomProtocol.ResponsePppp.Ack : TecomProtocol.ResponsePppp.Failed, msgNum);
    }

    private async Task AnswerRequestAsync(byte msgNum, string unit, List<byte> body)
    {
        if (body.Count == 0)
        {
            await SendAsync(TecomProtocol.ResponsePppp.Failed, msgNum);
            return;
        }
        byte asked = body[0];
        if (asked == Enrolment && body.Count == 1)
        {
            await SendAsync(TecomProtocol.ResponsePppp.Command, msgNum, EnrolmentRecord());
        }
        else if (asked == PrivilegedConfig)
        {
            // controller number: the NAC mode follows (1, standard)
            await SendAsync(TecomProtocol.ResponsePppp.Command, msgNum, new byte[] { PrivilegedConfig, 2, body.ElementAtOrDefault(1), 1 });
        }
        else if (asked == EntityName)
        {
            await SendAsync(TecomProtocol.ResponsePppp.Command, msgNum, NamesReply(body));
        }
        else
        {
            // no kept record in the asked range: NoData, which ends the host's paging
            var reply = RecordReply(asked, unit, body.Skip(1).ToList());
            await SendAsync(reply == null ? TecomProtocol.ResponsePppp.NoData : TecomProtocol.ResponsePppp.Command, msgNum, reply);
        }
    }

    /// <summary>The enrolment record at the positions TecomProtocol.Pos* name.</summary>
    private byte[] EnrolmentRecord()
    {
        // The serial number, application version and wait time in this enrolment record are fixed.
        // Every run therefore enrols under the same identity, whereas a real controller reports
        // its own serial number and firmware version.
        const string serial = "STANDIN00001";
        var rec = new byte[TecomProtocol.PosRecordIndex + 1 + serial.Length + 10 - TecomProtocol.HeaderLength];
        void Put(int framePos, params byte[] bytes) => bytes.CopyTo(rec, framePos - TecomProtocol.HeaderLength);
        Put(5, Enrolment, (byte)(rec.Length - 2));
        Put(TecomProtocol.PosPathNumber, _options.PathIndex);
        Put(TecomProtocol.PosHearbeatTimeout, (byte)_options.Heartbeat, (byte)(_options.Heartbeat >> 8));
        Put(TecomProtocol.PosAccountCode, BitConverter.GetBytes(_options.Account));
        Put(TecomProtocol.PosEnrolNodeType, _options.Model);
        Put(TecomProtocol.PosEnrolAppVersion, Encoding.ASCII.GetBytes("10.1.900001"));
        Put(TecomProtocol.PosEnrolWaitTime, 5);
        int n = serial.Length;
        Put(TecomProtocol.PosRecordIndex, (byte)n);
        Put(TecomProtocol.PosRecordIndex + 1, Encoding.ASCII.GetBytes(serial));
        Put(n + TecomProtocol.PosAckTimeout + 2, 0x88, 0x13);                  // event ack timeout 5000 ms
        Put(n + TecomProtocol.PosEnrolLocationTimezone, 0, 0);
        Put(n + 46, 0, 1, 0);                                                   // no second serial; version 1.0
        return rec;
    }

    #endregion

    #region Configuration records

    private static int Width(byte type) => DoubleByteTypes.Contains(type) ? 2 : 1;

    private static int Number(IList<byte> bytes, int offset, int width)
    {
        int value = bytes.ElementAtOrDefault(offset);
        return width == 2 ? value | (bytes.ElementAtOrDefault(offset + 1) << 8) : value;
    }

    private void StoreRecord(byte type, string unit, List<byte> body)
    {
        if (type == UserRetrieve)
        {
            type = UserRecord;
        }
        int width = Width(type);
        bool hasSub = SubHeaderTypes.Contains(type);
        int sub = hasSub ? body.ElementAtOrDefault(0) : -1;
        int numberAt = hasSub ? 1 : 0;
        int number = Number(body, numberAt, width);
        lock (_lock)
        {
            if (!_records.TryGetValue((type, unit, sub), out var records))
            {
                _records[(type, unit, sub)] = records = new SortedDictionary<int, byte[]>();
            }
            if (body.Count <= numberAt + width)
            {
                // only a record number: delete it, 0 deletes all
                if (number == TecomProtocol.AllRecordsEntry) records.Clear(); else records.Remove(number);
                Console.WriteLine($"Deleted record {type:X2}/{number}");
            }
            else
            {
                records[number] = body.ToArray();
                Console.WriteLine($"Stored record {type:X2}{(hasSub ? $".{sub}" : "")} #{number}{(unit.Length > 0 ? " unit " + unit : "")}");
            }
        }
    }

    /// <summary>
    /// The first kept record of the type in the asked range, as type, length, data; or null when
    /// there is none.
    /// </summary>
    private byte[] RecordReply(byte asked, string unit, List<byte> range)
    {
        byte type = asked == UserRetrieve ? UserRecord : asked;
        bool hasSub = SubHeaderTypes.Contains(type);
        int sub = hasSub ? range.ElementAtOrDefault(0) : -1;
        if (hasSub)
        {
            range = range.Skip(1).ToList();
        }
        int width = range.Count >= 4 ? 2 : 1;
        int start = range.Count >= 2 ? Number(range, 0, width) : 0;
        int end = range.Count >= 2 ? Number(range, width, width) : int.MaxValue;
        lock (_lock)
        {
            if (_records.TryGetValue((type, unit, sub), out var records))
            {
                foreach (var (number, data) in records)
                {
                    if (number >= start && number <= end)
                    {
                        return new[] { asked, (byte)data.Length }.Concat(data).ToArray();
                    }
                }
            }
        }
        return null;
    }

    private void StoreName(List<byte> body)
    {
        lock (_lock)
        {
            if (body.Count == 0)
            {
                _names.Clear();
            }
            else if (body.Count < 3)
            {
                foreach (var key in _names.Keys.Where(k => k.Entity == body[0]).ToList()) _names.Remove(key);
            }
            else
            {
                int number = body[1] | (body[2] << 8);
                string name = body.Count > 3 ? Encoding.UTF8.GetString(body.Skip(4).Take(body[3]).ToArray()) : null;
                if (string.IsNullOrEmpty(name)) _names.Remove((body[0], number)); else _names[(body[0], number)] = name;
                Console.WriteLine($"Name {body[0]:X2}/{number} = '{name}'");
            }
        }
    }

    /// <summary>Names of one entity type in a range: 0x98, length, type, then number (2), length, name.</summary>
    private byte[] NamesReply(List<byte> body)
    {
        // 0x98, entity type, start (2), end (2)
        byte entity = body.ElementAtOrDefault(1);
        int start = Number(body, 2, 2), end = Number(body, 4, 2);
        var data = new List<byte> { entity };
        lock (_lock)
        {
            foreach (var item in _names.Where(n => n.Key.Entity == entity && n.Key.No >= start && n.Key.No <= end).OrderBy(n => n.Key.No))
            {
                var name = Encoding.UTF8.GetBytes(item.Value);
                if (data.Count + 3 + name.Length > 250)
                {
                    break; // the host asks again from the last number it got
                }
                data.Add((byte)item.Key.No);
                data.Add((byte)(item.Key.No >> 8));
                data.Add((byte)name.Length);
                data.AddRange(name);
            }
        }
        return new[] { EntityName, (byte)data.Count }.Concat(data).ToArray();
    }

    private void ChangeKeyIfOwnPath(List<byte> body)
    {
        // path encryption settings (sub-type 3) for this path: later frames use the new key
        if (body.Count >= 3 && body[0] == (byte)TecomProtocol.SubHeader.GetPathEncryption && body[1] == _options.PathIndex + 1)
        {
            var key = TcUtility.GetName(body.ToArray(), 2, 32);
            _oldKey = _key;
            _key = string.IsNullOrEmpty(key) ? null : KeyBytes(key);
            Console.WriteLine(_key == null ? "Encryption off" : "Encryption key changed");
        }
    }

    #endregion

    #region Doors, inputs and COS

    private bool IsLocked(int door)
    {
        lock (_lock)
        {
            return !_doorLocked.TryGetValue(door, out bool locked) || locked;
        }
    }

    private async Task ControlDoorAsync(List<byte> body)
    {
        if (body.Count < 2)
        {
            return;
        }
        byte command = body[0];
        int door = body[1];
        bool? locked = command switch
        {
            Protocol.DoorOpen or Protocol.DoorTimeout or Protocol.DoorTemporaryOpen => false,
            Protocol.DoorClose or Protocol.DoorForceClose or Protocol.DoorTemporaryClose => true,
            _ => null,
        };
        if (locked.HasValue)
        {
            await SetDoorAsync(door, locked.Value);
        }
    }

    private async Task ControlInputAsync(List<byte> body)
    {
        // command (1 reset, 2 reset ack, 3 isolate, 4 de-isolate), input number (2)
        if (body.Count < 3)
        {
            return;
        }
        int input = body[1] | (body[2] << 8);
        switch (body[0])
        {
            case 3: await SetInputAsync(input, 4, CosInputIsolated); break;
            case 4: await SetInputAsync(input, 0, CosInputDeisolated); break;
            case 1: case 2: await SetInputAsync(input, 0, CosInputRestored); break;
        }
    }

    public async Task SetDoorAsync(int door, bool locked)
    {
        bool changed;
        lock (_lock)
        {
            changed = IsLocked(door) != locked;
            _doorLocked[door] = locked;
        }
        Console.WriteLine($"Door {door} {(locked ? "locked" : "unlocked")}");
        if (changed)
        {
            await SendCosAsync(locked ? CosLocked : CosUnlocked, door);
        }
    }

    public async Task SetInputAsync(int input, byte status, int cosType)
    {
        bool changed;
        lock (_lock)
        {
            changed = _inputStatus.GetValueOrDefault(input) != status;
            _inputStatus[input] = status;
        }
        Console.WriteLine($"Input {input} status {status}");
        if (changed)
        {
            await SendCosAsync(cosType, input);
        }
    }

    /// <summary>
    /// Door status: 0x69, length, door number, status (2: bit 0 closed), flags (4: bit 27 locked).
    /// </summary>
    private byte[] DoorStatusReply(List<byte> body)
    {
        int door = body.ElementAtOrDefault(0);
        // The door status is fixed at bit 0 set (closed), whatever is done to the door. Only the
        // locked flag follows the kept state, whereas a real controller reports the door's actual
        // position.
        ushort status = 0x0001;
        uint flags = IsLocked(door) ? 1u << 27 : 0;
        var data = new List<byte> { DoorStatus, 7, (byte)door };
        TcUtility.AddUInt16(data, status);
        TcUtility.AddInt32(data, (int)flags);
        return data.ToArray();
    }

    /// <summary>Input status: 0x6A, length, first input number (2), one status byte per input.</summary>
    private byte[] InputStatusReply(List<byte> body)
    {
        int width = body.Count >= 4 ? 2 : 1;
        int start = Number(body, 0, width), end = Math.Min(Number(body, width, width), start + 63);
        var data = new List<byte> { InputStatus, 0 };
        TcUtility.AddUInt16(data, (ushort)start);
        lock (_lock)
        {
            for (int i = start; i <= end; i++)
            {
                data.Add(_inputStatus.GetValueOrDefault(i));
            }
        }
        data[1] = (byte)(data.Count - 2);
        return data.ToArray();
    }

    /// <summary>
    /// COS frame as the COS parsers read it: 0x0F, length, date (7-10), COS type (11), device (12),
    /// 13, area (14), user (15-16), 17, reader (18).
    /// </summary>
    private async Task SendCosAsync(int cosType, int device)
    {
        var data = new List<byte> { Cos, 12 };
        data.AddRange(TecomProtocol.ConvertToChDatatime(DateTime.Now));
        data.Add((byte)cosType);
        data.Add((byte)device);
        data.AddRange(new byte[6]);
        byte msgNum;
        lock (_lock)
        {
            _cosMsgNum = (byte)(_cosMsgNum == 0xFF ? 0x80 : _cosMsgNum + 1);
            msgNum = _cosMsgNum;
        }
        Console.WriteLine($"COS {cosType} device {device}");
        await SendAsync(TecomProtocol.ResponsePppp.Command, msgNum, data);
    }

    public async Task ReadConsoleAsync(TextReader input)
    {
        string line;
        while ((line = await input.ReadLineAsync()) != null)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3 && parts[0] == "door" && int.TryParse(parts[1], out int door))
            {
                await SetDoorAsync(door, parts[2] == "lock");
            }
            else if (parts.Length == 3 && parts[0] == "input" && int.TryParse(parts[1], out int no))
            {
                bool alarm = parts[2] == "alarm";
                await SetInputAsync(no, (byte)(alarm ? 1 : 0), alarm ? CosInputAlarm : CosInputRestored);
            }
            else if (parts.Length == 1 && parts[0] == "state")
            {
                lock (_lock)
                {
                    foreach (var (key, records) in _records)
                        Console.WriteLine($"records {key.Type:X2}{(key.Sub >= 0 ? $".{key.Sub}" : "")} {key.Unit}: {string.Join(",", records.Keys)}");
                    foreach (var (key, name) in _names) Console.WriteLine($"name {key.Entity:X2}/{key.No}: {name}");
                    foreach (var (key, locked) in _doorLocked) Console.WriteLine($"door {key}: {(locked ? "locked" : "unlocked")}");
                    foreach (var (key, status) in _inputStatus) Console.WriteLine($"input {key}: {status}");
                }
            }
        }
    }

    #endregion
}
