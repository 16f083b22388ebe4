/*
 * Cardholder event row extended with a region number and name.
 */
namespace quadavan.Entities.HistoryLogs.Dtos
{
    public class CardholderRegionDto : CardholderEventDto
    {
        public int RegionNo { get; set; }
        public string RegionName { get; set; }
    }
}
