/*
 * Dashboard data shapes: a summary list of per-widget counts, the operator's preference settings,
 * and inputs that name a widget with either an instance id or a parameter list.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class DashboardSummaryDto
    {
        public IList<WidgetSummary> WidgetSummaryItems { get; set; }
    }

    public class OperatorSetttingsDto
    {
        public bool HideQuickStartGuide { get; set; }
        public AlarmSound AlarmSoundPreference { get; set; }
        public int AlarmSnoozeTimeout { get; set; }
        public bool DisableOverrideAlarm { get; set; }
        public int DefaultMapId { get; set; }
        public string AuthenticationSource { get; set; }
        public bool SystemAllowViewPin { get; set; }
    }

    public class WidgetSummary
    {
        public string WidgetName { get; set; }
        public int InstanceId { get; set; }
        /// <summary>
        /// Nullable, so a summary need not be tied to one region.
        /// </summary>
        public int? RegionId { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// OnlineCount sits beside Count; nothing here keeps it at or below Count.
        /// </summary>
        public int OnlineCount { get; set; }
    }

    public class WidgetParamsDto
    {
        public string WidgetName { get; set; }
        public IList<ActionParameter> Parameters { get; set; }
    }

    public class GetWidgeInput
    {
        public int InstanceId { get; set; }
        public string WidgetName { get; set; }
    }
}
