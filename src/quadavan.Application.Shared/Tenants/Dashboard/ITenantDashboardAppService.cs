/*
 * Contract for tenant dashboard data, where every method is synchronous and returns its own output
 * DTO. Only GetDashboardData and GetSalesSummary take input; the rest take no arguments.
 */
using Abp.Application.Services;
using Abp.Dependency;
using quadavan.Tenants.Dashboard.Dto;

namespace quadavan.Tenants.Dashboard
{
    public interface ITenantDashboardAppService : IApplicationService, ITransientDependency
    {
        GetMemberActivityOutput GetMemberActivity();

        GetDashboardDataOutput GetDashboardData(GetDashboardDataInput input);

        GetDailySalesOutput GetDailySales();

        GetProfitShareOutput GetProfitShare();
        
        GetSalesSummaryOutput GetSalesSummary(GetSalesSummaryInput input);
        
        GetTopStatsOutput GetTopStats();

        GetRegionalStatsOutput GetRegionalStats();

        GetGeneralStatsOutput GetGeneralStats();
    }
}
