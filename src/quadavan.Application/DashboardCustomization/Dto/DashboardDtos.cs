/*
 * Shapes of a dashboard: a Dashboard holds Pages, and each Page holds Widgets.
 */
using System.Collections.Generic;

namespace quadavan.DashboardCustomization.Dto
{
    public class GetDashboardInput
    {
        public string DashboardName { get; set; }

        public string Application { get; set; }
    }

    public class Dashboard
    {
        public string DashboardName { get; set; }

        /// <summary>
        /// Starts as an empty list so that GetUserDashboard can add a page without creating the
        /// list first.
        /// </summary>
        public List<Page> Pages { get; set; } = new List<Page>();
    }

    public class Page
    {
        public string Name { get; set; }

        public List<Widget> Widgets { get; set; } = new List<Widget>();
    }

    public class Widget
    {
        public string WidgetId { get; set; }

        /// <summary>
        /// 0 stands for a widget row whose Address is null.
        /// </summary>
        public int InstanceId { get; set; }
    }
}
