/*
 * Chart intervals start at 1, so zero names no member.
 */
namespace quadavan.MultiTenancy.HostDashboard.Dto
{
    public enum ChartDateInterval
    {
        Daily = 1,
        Weekly,
        Monthly
    }
}
