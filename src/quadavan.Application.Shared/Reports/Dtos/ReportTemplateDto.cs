namespace quadavan.Reports.Dtos
{
    /// <summary>
    /// A stored report template (a Device row of type Report): Id, uid and name, with the report's
    /// type and parameters.
    /// </summary>
    public class ReportTemplateDto : ReportDto
    {
        public int? Id { get; set; }

        public string TemplateUid { get; set; }

        public string TemplateName { get; set; }
    }
}
