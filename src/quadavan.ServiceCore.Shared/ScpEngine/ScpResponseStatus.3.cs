/*
 * Explicit values start at 1 and skip 0, 7, 15, 17, 19–23 and 25–48. A default or cast integer can
 * therefore be an unnamed value, which Enum.IsDefined detects.
 */
namespace ScpEngine;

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
