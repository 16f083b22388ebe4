/*
 * Holds the numeric error codes set on a UserFriendlyException, as one static class of a constant
 * and nested enums, plus separate top-level enums. The nested groups use 1100, 1200 and 1300,
 * while the top-level enums together cover 1001 to 1012.
 */
namespace quadavan.Entities
{
    /// <summary>
    /// Error codes the app services put on a UserFriendlyException, grouped as their callers name them.
    /// </summary>
    public static class ExceptionCodes
    {
        /// <summary>
        /// Same number as ExceptionType.RecordNotExist, ExceptionCode.RecordDoesNotExist and
        /// ResultCode.RecordNotExists, so all four cast to 1001.
        /// </summary>
        public const int RecordNotExists = 1001;

        public enum CommonCodes
        {
            InvalidOperation = 1100,
            TypeMismatched = 1101,
            ValidationFailed = 1102
        }

        public enum ServiceCode
        {
            RequestDataFailed = 1200
        }

        public enum DeviceManagerErrorCodes
        {
            CardProgrammerOfflineOrNotPaired = 1300
        }
    }

    public enum ExceptionType
    {
        RecordNotExist = 1001,
        /// <summary>
        /// An alias of 1001, so a switch cannot list both names as cases.
        /// </summary>
        RecordNotExists = RecordNotExist,
        RecordAlreadyExist = 1002,
        InvalidFormatData = 1003,
        FormatInvalid = InvalidFormatData,
        Check = 1004
    }

    public enum ExceptionCode
    {
        RecordDoesNotExist = 1001,
        ModelValidationError = 1005,
        InvalidConfigData = 1006,
        InvalidParameter = 1007
    }

    public enum ExceptionErrorCode
    {
        HasExceededMaximumNumberOfRecords = 1008
    }

    public enum ResultCode
    {
        RecordNotExists = 1001
    }

    public enum UserFriendlyExceptionCode
    {
        DuplicateRecord = 1009
    }

    public enum UserFriendlyExceptionHandler
    {
        InvalidAddressParameter = 1010,
        MissingControllerId = 1011,
        JsonException = 1012
    }
}
