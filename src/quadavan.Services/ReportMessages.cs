using System.Text.Json.Serialization;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// Message types ReportService tells apart on its queue: an e-mail to send
    /// (ReportServiceClient.SendPlainEmailAsync, IpcMessageType.SendPlainEmail); everything else is a
    /// report request.
    /// </summary>
    internal enum MessageType
    {
        EmailSend = IpcMsgType.SendPlainEmail
    }

    /// <summary>
    /// A history row's EventInfoData column as DataManager writes it (the event's EventInfoData as
    /// JSON), read back by the history report; ExtendedDescription, when the stored data carries one,
    /// replaces the logged description.
    /// </summary>
    public class EventInfoDataDb : EventInfoData
    {
        public string ExtendedDescription { get; set; }

        [JsonIgnore]
        public bool HasValue => !string.IsNullOrEmpty(ExtendedDescription);
    }
}
