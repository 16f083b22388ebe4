namespace quadavan.ServiceCommon.Shared
{
	/// <summary>
	/// Response Code enumerator. This response code is used by DGP to return coded response.
	/// </summary>
	public enum ResponseCode
	{
		/// <summary>
		/// These are response codes returned by the DGP. Okay is 0, and any other value is a
		/// failure kind.
		/// </summary>
		Okay = 0,
		CommandFailed = 1,
		DeviceBusy = 2,
		CommandNotSupported = 3,
		NoDataResponse = 4,
		InvalidPacket = 5,
		NackResponse = 6,
		ConnectionNotOpened = 7,
		InvalidResponse = 8,
		CommandUnknown = 9
	}
}
