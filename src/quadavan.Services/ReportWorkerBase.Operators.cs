using System.Collections.Generic;
using System.Linq;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

/// <summary>
/// The operators a report goes to when no e-mail address is given: the ids in the request's
/// EmailReportToOperator parameters (the filter GetCommonReportFilters prints), without 0 or blanks.
/// </summary>
abstract partial class ReportWorkerBase
{
    protected IList<int> GetOperatorIds(IList<ActionParameter> parameters)
    {
        return (parameters ?? new List<ActionParameter>())
            .Where(p => p.ActionParameterType == ActionParameterType.EmailReportToOperator)
            .Select(p => ControlHelper.ParseParameterNumber(p))
            .Where(id => id is > 0)
            .Select(id => id.Value)
            .Distinct()
            .ToList();
    }
}
