/*
 * Names a widget with its action parameters, and requests one widget by instance id and widget
 * name.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class WidgetParamsDto
    {
        public string WidgetName { get; set; }
        public IList<ActionParameter> Parameters { get; set; }
    }

    public class GetWidgeInput
    {
        /// <summary>
        /// Together with WidgetName, this picks out one widget instance.
        /// </summary>
        public int InstanceId { get; set; }
        public string WidgetName { get; set; }
    }
}
