/*
 * A control command with extra parameters in ApiActionParameter form.
 */
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class ApiCommandAction {
        public ControlCommand ControlCommand { get; set; }
        public IList<ApiActionParameter> ExtraParameters { get; set; }
    }
}
