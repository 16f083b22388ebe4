using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Reports.Dtos
{
    /// <summary>
    /// The report templates that the caller may run.
    /// </summary>
    public class ReportTemplatesDto
    {
        public IList<ReportTemplateInfo> ReportTemplates { get; set; }
    }
}
