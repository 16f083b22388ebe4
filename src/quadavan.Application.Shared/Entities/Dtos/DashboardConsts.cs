/*
 * Holds string keys for dashboard widgets, one constant per widget kind. Each value is "Widgets_"
 * followed by the widget name.
 */
namespace quadavan.Entities.Dtos
{
    public class DashboardConsts
    {
        /// <summary>
        /// Const values are copied into calling assemblies at compile time, so a changed value
        /// needs those assemblies rebuilt.
        /// </summary>
        public const string WidgetsControllerStatus = "Widgets_ControllerStatus";

        public const string WidgetsInputTestFailed = "Widgets_InputTestFailed";

        public const string WidgetsDoorUnlocked = "Widgets_DoorUnlocked";

        public const string WidgetsAreaAccessed = "Widgets_AreaAccessed";

        public const string WidgetsDeviceFault = "Widgets_DeviceFault";

        public const string WidgetsCustomButton = "Widgets_CustomButton";

        public const string WidgetsRecentHistoryLog = "Widgets_RecentHistoryLog";

        public const string WidgetsRegionOccupancy = "Widgets_RegionOccupancy";
    }
}
