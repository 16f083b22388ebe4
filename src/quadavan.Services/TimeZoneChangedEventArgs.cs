/*
 * Holds small per-region data: an occupancy entry pairing a region with an entry type, and a
 * region's capacity limit, active count and alarm state.
 */
namespace quadavan.Services
{
    class OccupancyInfo
    {
        public OccupancyInfo(int regionId, int entryType)
        {
            RegionId = regionId;
            // The int is cast to EntryType without a range check, so any value is stored as given.
            EntryType = (EntryType)entryType;
        }

        public int RegionId { get; set; }         
        public EntryType EntryType { get; set; }
    }
    class RegionInfo
    {
        public int RegionId { get; set; }
        public int CapacityLimit { get; set; }
        public int ActiveCount { get; set; }
        public bool AlarmRaised { get; set; }
        public bool EnforceHardLimit { get; set; }
    }
}
