/*
 * One command or report parameter with its display texts and choices. ControlHelper.ParseParameter
 * returns Value, or Default when Value is null.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class ActionParameter {
        public ActionParameterType ActionParameterType { get; set; }
        public string ResourceText { get; set; }
        public string Value { get; set; }
        public string Default { get; set; }
        public string UnitText { get; set; }
        public string PlaceholderText { get; set; }
        public int MaxInputLength { get; set; }
        public IList<ActionSelect> Selections { get; set; }
    }
}
