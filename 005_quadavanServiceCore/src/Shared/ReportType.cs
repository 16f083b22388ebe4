namespace quadavan.ServiceCore.Shared
{
    /// <summary>
    /// Values run 0 to 15 with no gaps, and default(ReportType) is HistoryReport. Adding new
    /// reports from 16 up keeps existing numbers.
    /// </summary>
    public enum ReportType
    {
        HistoryReport = 0,
        CardholderReport = 1,
        DeviceReport = 2,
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
        CardholderInMellalioReport = 14,
        AllCardholdersAccessAuditReport = 15
    }
}
