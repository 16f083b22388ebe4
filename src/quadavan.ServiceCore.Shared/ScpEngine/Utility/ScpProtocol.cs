namespace ScpEngine.Utility;

/// <summary>
/// Framing of the card programmer serial link, in the manner of the panel protocol: a frame is
/// Sync, control byte, message number (always 0 on this link), the data and the CRC-16 of all of
/// these (low byte first). Every Sync after the first is followed by SyncFollower on the wire, so
/// an unfollowed Sync always starts a frame. The control byte of a request to the programmer
/// carries the direction bit 0x20; in a reply its low four bits are the pppp code (ResponsePppp).
/// The data of a message is its message type, a length byte and the payload; in a received frame
/// the message type sits at index 3 and the payload starts at DataIndex.Data.
/// </summary>
public static class ScpProtocol
{
    public const byte Sync = 0x5E;
    public const byte SyncFollower = 0xFF;
    public const byte DirectionToDevice = 0x20;

    public const int HeaderLength = 3;
    public const int CrcLength = 2;

    /// <summary>
    /// Digits of a connection password; each byte of the BCD form holds two.
    /// </summary>
    public const int MaxConnectionPasswordLength = 10;

    /// <summary>
    /// Control byte of a request, and the pppp code of a reply that carries data (Response).
    /// </summary>
    public enum ProtocolHeaderType : byte
    {
        Response = 0x00,
        Command = DirectionToDevice,
        Poll = DirectionToDevice | 0x04,
    }

    /// <summary>
    /// pppp code in the control byte of a reply.
    /// </summary>
    public enum ResponsePppp : byte
    {
        Data = 0,
        Ack = 1,
        Failed = 3,
        Busy = 4,
        Nak = 8,
        ConnectionNotOpen = 9,
    }

    public enum DataIndex
    {
        Control = 1,
        MessageNumber = 2,
        MessageType = 3,
        Length = 4,
        Data = 5,
    }

    public enum MessageType : byte
    {
        OpenConnection = 0x70,
        UpdateConnectionPassword = 0x71,
        Scp = 0x7A,
        ProprietaryGenericApplication = 121,
    }

    public enum ScpCommand : byte
    {
        Hangup = 0x01,
    }

    public enum CardProgOperation : byte
    {
        ProgrammerConfiguration = 1,
        WriteCard = 1,
        PwProtectedSiteOnly = 2,
        ReaderConfiguration = 36,
        ReaderDefaultConfiguration = 37,
        ReaderDefaultConfigurationLength = 1,
        WriteCardLength = 11,
        ReaderConfigurationLength = 11,
    }

    public enum ReaderConfigurationCmd : byte
    {
        ConfigurationOptions = 1,
        ResetToDefault = 2,
    }

    public enum PasswordProtectedSiteOnly : byte
    {
        PasswordCmd = 16,
    }

    /// <summary>
    /// First payload byte of a Response frame that carries a card or the programmer settings.
    /// </summary>
    public enum CardProgResponseCode : byte
    {
        WriteCard = 0x40,
        OverWriteCard = 0x41,
        ReadCard = 0x42,
        ReadSetting = 0x43,
    }

    public enum ResponseCode
    {
        OperationOk = 0x01,
    }

    public static void BuildHeader(List<byte> packet, ProtocolHeaderType type)
    {
        packet.Add(Sync);
        packet.Add((byte)type);
        packet.Add(0);
    }

    /// <summary>
    /// CRC-16/CCITT of the bytes before stuffing: the same as the panel protocol's.
    /// </summary>
    public static ushort ComputeCRC(byte[] data) => quadavan.ServiceCore.Shared.TecomProtocol.ComputeCRC(data);

    /// <summary>
    /// Puts SyncFollower after every Sync but the leading one, as the panel protocol does.
    /// </summary>
    public static void AddSyncFollower(List<byte> packet) => quadavan.ServiceCore.Shared.TecomProtocol.AddSyncFollower(packet);

    /// <summary>
    /// Takes the first whole frame from the first count bytes of buffer: bytes before a Sync are
    /// skipped, followers are taken out and the CRC is checked. A frame whose CRC fails is dropped
    /// once the next Sync shows where it ends. Returns the frame with header and CRC, and in
    /// bytesConsumed the buffer bytes it and anything dropped before it took; returns null and 0
    /// while no whole frame is there.
    /// </summary>
    public static List<byte>? ExtractPacket(byte[] buffer, int count, out int bytesConsumed)
    {
        bytesConsumed = 0;
        count = Math.Min(count, buffer.Length);
        int start = 0;
        while (true)
        {
            while (start < count && !(buffer[start] == Sync && (start + 1 >= count || buffer[start + 1] != SyncFollower)))
            {
                start++;
            }
            if (start >= count)
                return null;

            var frame = new List<byte> { Sync };
            int i = start + 1;
            bool nextFrame = false;
            while (i < count)
            {
                if (buffer[i] == Sync)
                {
                    if (i + 1 >= count)
                        return null;
                    if (buffer[i + 1] != SyncFollower)
                    {
                        nextFrame = true;
                        break;
                    }
                    frame.Add(Sync);
                    i += 2;
                }
                else
                {
                    frame.Add(buffer[i++]);
                }
            }

            if (IsCrcValid(frame))
            {
                bytesConsumed = i;
                return frame;
            }
            if (!nextFrame)
                return null;
            start = i;
        }
    }

    private static bool IsCrcValid(List<byte> frame)
    {
        if (frame.Count < HeaderLength + CrcLength)
            return false;
        var crc = ComputeCRC(frame.Take(frame.Count - CrcLength).ToArray());
        return frame[^2] == (byte)crc && frame[^1] == (byte)(crc >> 8);
    }

    /// <summary>
    /// The pppp code of a reply, or -1 when there is no reply.
    /// </summary>
    public static int GetPpppResponse(byte[]? packet)
    {
        if (packet == null || packet.Length < 2)
            return -1;
        return packet[1] & 0x0F;
    }

    public static List<byte> BuildOpenConnectionPacket(string connectionPassword)
    {
        var password = ConvertStrToBCD(connectionPassword, MaxConnectionPasswordLength);
        var data = new List<byte> { (byte)MessageType.OpenConnection, (byte)password.Count };
        data.AddRange(password);
        return data;
    }

    /// <summary>
    /// Packs the digits of text two to a byte, first digit in the high nibble, using at most
    /// maxLength digits; an odd last digit is followed by 0xF.
    /// </summary>
    public static List<byte> ConvertStrToBCD(string text, int maxLength)
    {
        var result = new List<byte>();
        var digits = (text ?? string.Empty).Where(char.IsAsciiDigit).Take(maxLength).Select(c => c - '0').ToList();
        for (int i = 0; i < digits.Count; i += 2)
        {
            int low = i + 1 < digits.Count ? digits[i + 1] : 0xF;
            result.Add((byte)((digits[i] << 4) | low));
        }
        return result;
    }

    public static byte GetByte(byte[] data, int index, byte defaultValue)
    {
        return data != null && index >= 0 && index < data.Length ? data[index] : defaultValue;
    }
}
