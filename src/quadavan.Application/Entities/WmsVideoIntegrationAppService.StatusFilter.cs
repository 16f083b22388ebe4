using System.Collections.Generic;
using System.Linq;

namespace quadavan.Entities
{
    public partial class WmsVideoIntegrationAppService
    {
        /// <summary>
        /// The status codes a video-system listing is limited to; null (no limit) when none are given.
        /// Entries that are not numbers are skipped.
        /// </summary>
        private static List<int> GetStatusFilter(IList<string> statuses)
        {
            if (statuses == null || statuses.Count == 0)
            {
                return null;
            }

            return statuses
                .Select(s => int.TryParse(s, out var status) ? (int?)status : null)
                .Where(s => s.HasValue)
                .Select(s => s.Value)
                .ToList();
        }
    }
}
