/*
 * Plain data classes for queue messages. A connect message carries only an API key. A shared
 * header holds a request type and a sequence number, and the header-derived classes carry event
 * reports, responses, programmer settings, password updates, card writes and config-card writes.
 * Only ReportEventMsg sets its own request type in a constructor; every other derived message
 * leaves RequestType for the sender to assign.
 */
using System;
using quadavan.ServiceCore.Shared;

namespace ScpEngine.Messages
{
  /// <summary>
  /// Does not derive from MessageHeader, so it carries neither a request type nor a sequence
  /// number.
  /// </summary>
  internal class ConnectMsg
  {
    public string ApiKey { get; set; }
  }

  public class MessageHeader
  {
    public RequestType RequestType { get; set; }
    public int SequenceNumber { get; set; }
  }

  public class ReportEventMsg : MessageHeader
  {
    /// <summary>
    /// Fixes RequestType at construction, so a new report message is already tagged as ReportEvent
    /// before any field is filled.
    /// </summary>
    public ReportEventMsg()
    {
      RequestType = RequestType.ReportEvent;
    }
    /// <summary>
    /// Nullable, so a report can be sent with no occurrence time.
    /// </summary>
    public DateTime? OccurredTime { get; set; }
    public int EventCode { get; set; }
    public string OtherInfo { get; set; }
  }


  internal class ResponseMsg : MessageHeader
  {
    public int ResponseCode { get; set; }
    public string Result { get; set; }
  }

  internal class SendSettingsMsg : MessageHeader
  {
    public ProgrammerSettings ProgrammerSettings { get; set; }
  }

  internal class UpdateConnectionPasswordMsg : MessageHeader
  {
    public string ConnectionPassword { get; set; }
  }

  /// <summary>
  /// ForcedOverwrite is sent along with the card format, site code and card number.
  /// </summary>
  internal class WriteCardMsg : MessageHeader
  {
    public CardFormat CardFormat { get; set; }
    public int SiteCode { get; set; }
    public int CardNumber { get; set; }
    public bool ForcedOverwrite { get; set; }
  }

  internal class WriteConfigCardMsg : MessageHeader
  {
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

}
