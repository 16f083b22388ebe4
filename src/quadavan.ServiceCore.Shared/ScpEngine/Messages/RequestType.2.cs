/*
 * Gives each programmer request a fixed numeric code. The codes are sparse, so casting an
 * arbitrary byte to RequestType can produce a value with no name.
 */
using quadavan.Service.ConfigDataParser;
using quadavan.ServiceCore.Shared;

namespace ScpEngine.Messages
{
    public enum RequestType
    {
        /// <summary>
        /// Unknown has no initializer and is the first member, so it takes 0, and
        /// default(RequestType) is Unknown.
        /// </summary>
        Unknown,
        WriteCard = 0x01,
        OverwriteCard = 0x03,
        DefaultProgrammer = 0x06,
        BlankCard = 0x09,
        ReadSettings = 0x0E,
        CancelOperation = 0x0F,
        RequestVersion = 0x23,
        WriteReaderConfigCard = 0x24,
        WriteDefaultConfigCard = 0x25,
        SendSettings = 0x26,
        ReportEvent = 0x27,
        StopCommunication = 0x28,
        UpdateConnectionPassword = 0x29,
        EnableScpInterface = 0x2A,
    }
}
