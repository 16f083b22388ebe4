/*
 * Request codes for the message header, with explicit numeric values. SendSettingsMsg wraps the
 * shared ProgrammerSettings type, so settings travel under the same header as every other request.
 */
using quadavan.ServiceCommon.Shared;

namespace ScpEngine.Messages;

public enum RequestType
{
    Unknown = 0,
    WriteCard = 1,
    OverwriteCard = 3,
    DefaultProgrammer = 6,
    BlankCard = 9,
    ReadSettings = 14,
    CancelOperation = 15,
    RequestVersion = 35,
    WriteReaderConfigCard = 36,
    WriteDefaultConfigCard = 37,
    SendSettings = 38,
    ReportEvent = 39,
    StopCommunication = 40,
    UpdateConnectionPassword = 41, 
    EnableScpInterface = 42,
}

internal class SendSettingsMsg : MessageHeader
{
    public ProgrammerSettings ProgrammerSettings { get; set; }
}
