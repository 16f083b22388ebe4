using System.Text.Json;

namespace ScpEngine
{
    /// <summary>
    /// Codes up to 0x34 come from the programmer. The codes from 53 up are produced locally.
    /// </summary>
    public enum ScpResponseStatus
    {
        OperationOk = 0x01, // card written or default card sent or acknowledge last response
        CardWriteDenied = 0x02, // attempting to overwrite a card without setting Overwrite flag
        CardWriteFailed = 0x03, // failed to write credential to card
        CardOverwriteRequest = 0x04, // an attempt was made to overwrite an existing credential
        CardWriteTimeout = 0x05, // user took longer then 5 seconds to present card to be written
        CardRemoveDuringWrite = 0x06, // card was removed during operation
        InvalidCardType = 0x08, // an attempt was made to overwrite a card of incorrect type
        SitecodeBufferFull = 0x09, // Callee send more sitecode limits then ProgrammerSettings can hold
        CardWriteDataError = 0x0A, // An error occurred when trying to write the card
        WrongCardNumber = 0x0B, // Incorrect Card Number
        CreateLimitExceeded = 0x0C, // User create more cards then limited
        AccessRightError = 0x0D, // Attempting wrong right to read or write
        CardPasswordLocked = 0x0E, // Card not erased because in password locked
        CardRemoved = 0x10, // not the card you just present, new card, can re-do the action
        BlankCard = 0x12, // Read result: blank card
        ReaderDefaultCard = 0x18, // Programmer used the card as a new device
        OperationError = 0x31, // an internal programmer error occurred
        OperationTimeout = 0x32, // Timeout during StartTimer200Mseconds or SetTimer500Mseconds
        UnsupportedRequest = 0x33, // Programmer does not support the operation requested

        OperationCancel = 0x34, // The current operation was cancelled
        // ScpEngine status code
        WebSocketError = 53,
        ScpInterfaceNotFound = 54, 
        ScpInterfaceBusy = 55,
    }
}
