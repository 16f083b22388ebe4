/*
 * Message objects exchanged by the engine. Most share a header holding the request type and a
 * sequence number, and subtypes add the fields for events, responses, settings, password updates
 * and card writes. The serial driver serializes WriteCardMsg and WriteConfigCardMsg to JSON when
 * reporting what a card holds.
 */
using System;
using quadavan.ServiceCore.Shared;

namespace ScpEngine.Messages
{
    class ConnectMsg
    {
        public string? ApiKey { get; set; }
    }

    public class MessageHeader 
    {
        public RequestType RequestType { get; set; }

        public int SequenceNumber { get; set; }
    }

    public class ReportEventMsg : MessageHeader
    {
        /// <summary>
        /// The constructor fixes the request type, so a caller only fills in the event fields.
        /// </summary>
        public ReportEventMsg() : base() { RequestType = RequestType.ReportEvent; }

        public DateTime? OccurredTime { get; set; }

        public int EventCode { get; set; }

        public string? OtherInfo { get; set; }
    }

    class ResponseMsg : MessageHeader
    { 
        public int ResponseCode { get; set; }

        public string? Result { get; set; }

    }

    class SendSettingsMsg : MessageHeader
    {
        public ProgrammerSettings? ProgrammerSettings { get; set; }
    }

    class UpdateConnectionPasswordMsg : MessageHeader
    {
        public string? ConnectionPassword { get; set; }
    }

    class WriteCardMsg : MessageHeader
    {
        /// <summary>
        /// When WriteCard sends this, SiteCode and CardNumber are each cut to their low 16 bits,
        /// and the format goes out as one byte.
        /// </summary>
        public CardFormat CardFormat { get; set; }

        public int SiteCode { get; set; }

        public int CardNumber { get; set; }

        public bool ForcedOverwrite { get; set; }
    }

    class WriteConfigCardMsg : MessageHeader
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

        /// <summary>
        /// Filled only when a config card is read back, from bits 2 to 4 of the second option byte;
        /// writing a config card packs ReaderOptions into those bits instead.
        /// </summary>
        public int RelaylOptions { get; set; }
    }
}
