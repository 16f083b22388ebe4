using System.Collections.Generic;

namespace quadavan.Reports.Dtos
{
    /// <summary>
    /// What a report worker hands to DynamicPdfReport: the rows and the header values the PDF
    /// template shows.
    /// </summary>
    public class ReportOutputDto<T>
    {
        public List<T> ReportData { get; set; }

        public string GeneratorName { get; set; }

        public string GenerationTime { get; set; }

        public string Filters { get; set; }

        public string TemplatePath { get; set; }

        public int OutputLimit { get; set; }
    }
}
