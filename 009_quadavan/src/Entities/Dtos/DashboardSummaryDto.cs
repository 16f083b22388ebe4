using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class DashboardSummaryDto
    {
        public IList<WidgetSummary> WidgetSummaryItems { get; set; }
    }
}
