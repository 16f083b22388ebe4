/*
 * A list of report templates under one permission root string.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class ReportTemplateJson {
        public string PermissionRoot { get; set; }
        public IList<ReportTemplate> ReportTemplateList { get; set; }
    }
}
