namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// There are two ranges, 0 to 17 and 1000 to 1009. default(ErrorCode) is NoError.
    /// </summary>
    public enum ErrorCode
    {
        NoError = 0,
        FailedToParseJsonData = 1,
        ParameterMissing = 2,
        RecordAlreadyExists = 3,
        InvalidAddressParameter = 4,
        RecordNotExists = 5,
        UnauthorisedAction = 6,
        ParentAddressMissing = 7,
        DeviceInUsed = 8,
        FailedToDeleteRecord = 9,
        InvalidParameter = 10,
        SystemBusy = 11,
        AbpSystemError = 12,
        EventConfigrationMissing = 13,
        FailedToProcessRequest = 14,
        DuplicateRawCard = 15,
        DuplicatePIN = 16,
        InvalidLicense = 17,

        /// <summary>
        /// Names shared with ResponseCode carry different numbers; for example, CommandFailed is
        /// 1001 here but 1 there. A cast between the two enums does not keep the meaning.
        /// </summary>
        CommandTimedout = 1000,
        CommandFailed = 1001,
        CommandNotSupported = 1002,
        InvalidResponse = 1003,
        RequestDataFailed = 1004,
        SendDataFailed = 1005,
        UnsupportRequest = 1006,
        RetrieveDataInComplete = 1007,
        BufferFull = 1008,
        ControllerDisabled = 1009
    }
}
