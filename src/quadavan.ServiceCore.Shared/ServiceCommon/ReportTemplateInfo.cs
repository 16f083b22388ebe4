/*
 * ReportTemplate plus a report name and a permission string.
 */
namespace quadavan.ServiceCommon {
    public class ReportTemplateInfo : ReportTemplate {
        public string ReportName { get; set; }
        public string Permission { get; set; }
    }
}
