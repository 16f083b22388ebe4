/*
 * Assigns report kinds consecutive int codes from 0 to 14 with no gaps, so HistoryReport is the
 * zero default and the next free code is 15.
 */
namespace quadavan.ServiceCommon
{
	/// <summary>
	/// Report Type Enumerator
	/// </summary>
	public enum ReportType
	{
		HistoryReport = 0,
		CardholderReport = 1,
		DeviceReport  = 2,
		RegionReport = 3,
		SiteReport = 4,
		CardholderAccessReport = 5,
		AssignedCredentialReport = 6,
        UagReport = 7,
		MellalioReport = 8,
		CardholderInUagReport = 9,
        AssetReport = 10,
		InactiveCardholderReport = 11,
        RegionOccupancyReport = 12,
        CardholderDeviceAccessReport = 13,
        CardholderInMellalioReport = 14
    }
}
