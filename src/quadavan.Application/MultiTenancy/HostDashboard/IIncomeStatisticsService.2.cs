/*
 * Declares one asynchronous query that returns a list of income statistics between a start and end
 * date for a given ChartDateInterval.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.MultiTenancy.HostDashboard.Dto;

namespace quadavan.MultiTenancy.HostDashboard
{
    public interface IIncomeStatisticsService
    {
        Task<List<IncomeStastistic>> GetIncomeStatisticsData(DateTime startDate, DateTime endDate, ChartDateInterval dateInterval);
    }
}
