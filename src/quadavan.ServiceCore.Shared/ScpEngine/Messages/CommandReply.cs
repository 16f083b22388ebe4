/*
 * JSON message shapes passed between the service and the programmer. Every message derives from
 * MessageHeader, so it carries a RequestType and a SequenceNumber. The serial driver turns
 * WriteCardMsg and WriteConfigCardMsg into command bytes. It also builds them from card reads,
 * serializes them to JSON and puts the text in ResponseMsg.Result.
 */
using System.Text.Json;

namespace ScpEngine.Messages;

public class MessageHeader
{
    // required fields
    public RequestType RequestType { get; set; }
    public int SequenceNumber { get; set; }
}

public class ReportEventMsg : MessageHeader
{
    /// <summary>
    /// Sets the request type here, so a new event message always carries ReportEvent without the
    /// caller setting it.
    /// </summary>
    public ReportEventMsg() : base()
    {
        RequestType = RequestType.ReportEvent;
    }

    // required fields
    public DateTime? OccurredTime { get; set; }
    public int EventCode { get; set; }

    // optional fields
    public string? OtherInfo { get; set; }
}

internal class ResponseMsg : MessageHeader
{
    // required fields
    public int ResponseCode { get; set; }

    // optional fields
    public string? Result { get; set; }
}

internal class UpdateConnectionPasswordMsg : MessageHeader
{
    public string ConnectionPassword { get; set; }
}

internal class WriteCardMsg : MessageHeader
{
    /// <summary>
    /// Cast to a single byte when sent; on a read, a zero format byte maps back to Galbevex27Bit
    /// and any other value to Wiegand26Bit.
    /// </summary>
    public CardFormat CardFormat { get; set; }
    /// <summary>
    /// Sent as two bytes, low byte first, so only the low 16 bits reach the programmer.
    /// </summary>
    public int SiteCode { get; set; }
    public int CardNumber { get; set; }
    public bool ForcedOverwrite { get; set; }
}

internal class WriteConfigCardMsg : MessageHeader
{
    /// <summary>
    /// The driver packs the fields below into an option byte and a reader byte, plus this address
    /// byte.
    /// </summary>
    public int ReaderAddress { get; set; }
    public int ProtocolOptions { get; set; }
    public int ReaderOptions { get; set; }
    public int EgressControl { get; set; }
    public int SecurityMode { get; set; }
    public int OnlineBlueLedOptions { get; set; }
    public int OnlineRedLedOptions { get; set; }
    public int OfflineLedOptions { get; set; }
    public bool ValidCardBeep { get; set; }
    public bool ValidCardLedFlash { get; set; }
    public bool Watchdog { get; set; }
    public bool ReaderOptionCard { get; set; }
    public bool NightLightLed { get; set; }
    public int RelaylOptions { get; set; }
}
