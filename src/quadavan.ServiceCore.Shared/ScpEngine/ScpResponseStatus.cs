/*
 * Status codes for replies from card programmer devices. Values up to OperationCancel are written
 * in hex. WebSocketError to ScpInterfaceBusy are written in decimal: 53 to 55, which equal 0x35 to
 * 0x37 and follow straight on from 0x34.
 */
namespace ScpEngine;

/// <summary>
/// Result of response message from Scp devices
/// </summary>
public enum ScpResponseStatus
{
    OperationOk = 0x01,

    CardWriteDenied = 0x02,
    CardWriteFailed = 0x03,
    CardOverwriteRequest = 0x04,
    CardWriteTimeout = 0x05,
    CardRemoveDuringWrite = 0x06,
    InvalidCardType = 0x08,
    SitecodeBufferFull = 0x09,
    CardWriteDataError = 0x0a,
    WrongCardNumber = 0x0b,
    CreateLimitExceeded = 0x0c,
    AccessRightError = 0x0d,
    CardPasswordLocked = 0x0e,

    CardRemoved = 0x10,
    BlankCard = 0x12,
    ReaderDefaultCard = 0x18,

    OperationError = 0x31,
    OperationTimeout = 0x32,
    UnsupportedRequest = 0x33,
    OperationCancel = 0x34,
    
    WebSocketError = 53,
    ScpInterfaceNotFound = 54,
    ScpInterfaceBusy = 55,
}
