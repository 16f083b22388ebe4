/*
 * Has the same fields as ActionParameter apart from MaxInputLength. It is a separate type, so
 * ControlHelper's ActionParameter-based parsers cannot take it.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class ApiActionParameter {
        public ActionParameterType ActionParameterType { get; set; }
        public string ResourceText { get; set; }
        public string Value { get; set; }
        public string Default { get; set; }
        public string UnitText { get; set; }
        public string PlaceholderText { get; set; }
        public IList<ActionSelect> Selections { get; set; }
    }
}
