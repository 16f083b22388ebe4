/*
 * Numeric codes carried as the RequestType in MessageHeader. The values are explicit and have
 * gaps, so existing numbers must keep their meaning when members are added.
 */
namespace ScpEngine.Messages
{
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
}
