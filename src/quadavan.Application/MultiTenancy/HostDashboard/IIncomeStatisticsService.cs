/*
 * Contract returning income statistic entries for a start-to-end date range at the given chart
 * date interval.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.MultiTenancy.HostDashboard.Dto;

namespace quadavan.MultiTenancy.HostDashboard;

public interface IIncomeStatisticsService
{
    Task<List<IncomeStastistic>> GetIncomeStatisticsData(DateTime startDate, DateTime endDate,
        ChartDateInterval dateInterval);
}
