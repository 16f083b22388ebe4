using System.Linq;
using quadavan.Entities;

namespace quadavan.Services
{
    /// <summary>
    /// Reads the occupancy configuration of a region for RegionOccupanncyModule.
    /// </summary>
    internal static class RegionOccupanncyHelper
    {
        /// <summary>
        /// The region's configured cardholder limit as text, empty when the region sets none.
        /// </summary>
        public static string GetConfigStr(IQueryable<Region> regions, int regionId)
        {
            return regions.Where(r => r.Id == regionId).Select(r => r.CardholdersInRegionLimit).FirstOrDefault()?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// A limit that does not parse counts as none (0); a region mapped as OccupancyLimit enforces its limit.
        /// </summary>
        public static RegionInfo Parse(string configStr, bool enforceHardLimit)
        {
            int.TryParse(configStr, out var capacityLimit);
            return new RegionInfo
            {
                CapacityLimit = capacityLimit,
                EnforceHardLimit = enforceHardLimit,
            };
        }
    }
}
