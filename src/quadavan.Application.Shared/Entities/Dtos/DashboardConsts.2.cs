/*
 * Names dashboard widgets as string constants, each value being the field name with a Widgets_
 * prefix. Because they are const, the values are copied into callers at compile time, so changing
 * one requires rebuilding those callers.
 */
namespace quadavan.Entities.Dtos
{
    public class DashboardConsts
    {
        public const string WidgetsControllerStatus = "Widgets_ControllerStatus";
        public const string WidgetsInputTestFailed = "Widgets_InputTestFailed";
        public const string WidgetsDoorUnlocked = "Widgets_DoorUnlocked";
        public const string WidgetsAreaAccessed = "Widgets_AreaAccessed";
        public const string WidgetsDeviceFault = "Widgets_DeviceFault";
        public const string WidgetsCustomButton = "Widgets_CustomButton";
        public const string WidgetsRecentHistoryLog = "Widgets_RecentHistoryLog";
    }
}
