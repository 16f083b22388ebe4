using quadavan.ServiceCore.Shared;

namespace quadavan.Reports.Dtos
{
    /// <summary>
    /// A report to generate: its type and parameters (the ReportTemplate that ReportServiceClient sends).
    /// </summary>
    public class ReportDto : ReportTemplate
    {
    }
}
