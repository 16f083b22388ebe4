/*
 * Result codes for SCP engine operations, mostly card writing. The values are explicit and not
 * contiguous: 7 and 15 are unused, and the interface and operation errors run from 49 to 55.
 */
namespace ScpEngine
{
    public enum ScpResponseStatus
    {
        OperationOk = 1,
        CardWriteDenied = 2,
        CardWriteFailed = 3,
        CardOverwriteRequest = 4,
        CardWriteTimeout = 5,
        CardRemoveDuringWrite = 6,
        InvalidCardType = 8,
        SitecodeBufferFull = 9,
        CardWriteDataError = 10,
        WrongCardNumber = 11,
        CreateLimitExceeded = 12,
        AccessRightError = 13,
        CardPasswordLocked = 14,
        CardRemoved = 16,
        BlankCard = 18,
        ReaderDefaultCard = 24,
        OperationError = 49,
        OperationTimeout = 50,
        UnsupportedRequest = 51,
        OperationCancel = 52,
        WebSocketError = 53,
        ScpInterfaceNotFound = 54,
        ScpInterfaceBusy = 55,
    }
}
