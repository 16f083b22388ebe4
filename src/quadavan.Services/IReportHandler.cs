/*
 * Declares the single entry point each report worker implements to produce one report.
 */
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Services
{
    public interface IReportHandler
    {
        Task Run(IList<ActionParameter> parameters, ReportType reportType, string extraInfo);
    }
}
