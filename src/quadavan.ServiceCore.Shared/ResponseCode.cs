/*
 * Result codes for a command; Okay (0) is the default, so an unset code reads as Okay.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum ResponseCode
    {
        Okay = 0,
        CommandFailed = 1,
        DeviceBusy = 2,
        CommandNotSupported = 3,
        NoDataResponse = 4,
        InvalidPacket = 5,
        NackResponse = 6,
        ConnectionNotOpened = 7,
        InvalidResponse = 8,
        CommandUnknown = 9,
    }
}
