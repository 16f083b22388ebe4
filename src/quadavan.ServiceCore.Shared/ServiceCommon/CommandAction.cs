/*
 * A control command with its ActionParameter list, which ControlHelper reads by parameter type.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class CommandAction {
        public ControlCommand ControlCommand { get; set; }
        public IList<ActionParameter> ExtraParameters { get; set; }
    }
}
