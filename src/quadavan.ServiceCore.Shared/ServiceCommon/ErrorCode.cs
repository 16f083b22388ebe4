/*
 * Assigns fixed int codes to error outcomes; general codes run 0 to 18 without gaps, and comms
 * codes run 1000 to 1009.
 */
namespace quadavan.ServiceCommon
{
    /// <summary>
    /// Error Code enumerator
    /// </summary>
	public enum ErrorCode
	{
		/// <summary>
		/// Zero is also the default value of this enum, so an unset ErrorCode reads as NoError.
		/// </summary>
		NoError = 0,
		FailedToParseJsonData = 1,
		ParameterMissing = 2,
		RecordAlreadyExists = 3,
		InvalidAddressParameter=4,
		RecordNotExists=5,
		UnauthorisedAction=6,
		ParentAddressMissing = 7,
		DeviceInUsed=8,
		FailedToDeleteRecord=9,
		InvalidParameter = 10,
		SystemBusy = 11,
		AbpSystemError = 12,
		EventConfigrationMissing = 13,
		FailedToProcessRequest = 14,
		DuplicateRawCard = 15,
		DuplicatePIN = 16,
		InvalidLicense = 17,

		TooManyRegionsAssignedToDevice	= 18,

		// from 1000 is about controller comms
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
