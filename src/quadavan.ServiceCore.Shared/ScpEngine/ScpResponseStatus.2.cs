/*
 * Result codes for SCP operations with explicit values. Card-level results sit from 0x01 to 0x18
 * with gaps. The later group is written as 0x30 OR-ed with 1 to 7, which gives 0x31 to 0x37, so
 * the two groups cannot overlap.
 */
namespace ScpEngine;

public enum ScpResponseStatus
{
    OperationOk = 0x01
    , CardWriteDenied = 0x02
    , CardWriteFailed = 0x03
    , CardOverwriteRequest = 0x04
    , CardWriteTimeout = 0x05
    , CardRemoveDuringWrite = 0x06
    , InvalidCardType = 0x08
    , SitecodeBufferFull = 0x09
    , CardWriteDataError = 0x0a
    , WrongCardNumber = 0x0b
    , CreateLimitExceeded = 0x0c
    , AccessRightError = 0x0D
    , CardPasswordLocked = 0x0e
    , CardRemoved = 0x10
    , BlankCard = 0x12
    , ReaderDefaultCard = 0x18
    , OperationError = 0x30 | 0x01
    , OperationTimeout = 0x30 | 0x02
    , UnsupportedRequest = 0x30 | 0x03
    , OperationCancel = 0x30 | 0x04
    , WebSocketError = 0x30 | 0x05
    , ScpInterfaceNotFound = 0x30 | 0x06
    , ScpInterfaceBusy = 0x30 | 0x07
}
