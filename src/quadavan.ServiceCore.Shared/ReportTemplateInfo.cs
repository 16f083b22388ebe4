/*
 * Data shapes for report templates. Each ReportTemplate names a report type, an automation name
 * and its action parameters. ReportTemplateJson groups a list of templates under a permission
 * root, and ReportTemplateInfo adds a report name and a permission.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared;

public class ReportTemplate
{
    public ReportType ReportType { get; set; }
    public string? AutomationName { get; set; }

    public IList<ActionParameter>? Parameters { get; set; }
}

public class ReportTemplateJson
{
    public string? PermissionRoot { get; set; }
    public IList<ReportTemplate>? ReportTemplateList { get; set; }
}

public class ReportTemplateInfo : ReportTemplate
{
    public string? ReportName { get; set; }
    public string? Permission { get; set; }
}
