/*
 * A summary of one widget instance within an optional region, with a total count and an online
 * count.
 */
namespace quadavan.Entities.Dtos
{
    public class WidgetSummary
    {
        public string WidgetName { get; set; }
        public int InstanceId { get; set; }
        public int? RegionId { get; set; }
        public int Count { get; set; }
        public int OnlineCount { get; set; }
    }
}
