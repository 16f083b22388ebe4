/*
 * A report type with an automation name and the ActionParameter list that ControlHelper can parse.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class ReportTemplate {
        public ReportType ReportType { get; set; }
        public string AutomationName { get; set; }
        public IList<ActionParameter> Parameters { get; set; }
    }
}
