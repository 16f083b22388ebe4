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
    /// Takes the first whole frame from the first count bytes of buffer, as the panel protocol
    /// does, with this link's shorter header.
    /// </summary>
    public static List<byte>? ExtractPacket(byte[] buffer, int count, out int bytesConsumed) => quadavan.ServiceCore.Shared.TecomProtocol.ExtractPacket(buffer, count, out bytesConsumed, HeaderLength);

    /// <summary>
    /// The pppp code of a reply, or -1 when there is no reply.
    /// </summary>
    public static int GetPpppResponse(byte[]? packet) => quadavan.ServiceCore.Shared.TecomProtocol.GetPpppResponse(packet);

    public static List<byte> BuildOpenConnectionPacket(string connectionPassword)
    {
        var password = ConvertStrToBCD(connectionPassword, MaxConnectionPasswordLength);
        var data = new List<byte> { (byte)MessageType.OpenConnection, (byte)password.Count };
        data.AddRange(password);
        return data;
    }

    public static List<byte> ConvertStrToBCD(string text, int maxLength) => quadavan.ServiceCore.Shared.TcUtility.ConvertStrToBCD(text, maxLength);

    public static byte GetByte(byte[] data, int index, byte defaultValue) => quadavan.ServiceCore.Shared.TcUtility.GetByte(data, index, defaultValue);
}
