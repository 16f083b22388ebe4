using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace quadavan.Entities
{
    /// <summary>
    /// Reads a number typed at the end of a list filter ("Door 12" gives 12), which the lists match
    /// against record ids and numbers.
    /// </summary>
    public static class FilterSearchExtensions
    {
        private static readonly Regex LastInteger = new Regex(@"(\d+)\s*$");

        /// <summary>The number at the end of the filter, or null when it ends in none.</summary>
        public static int? LastIntegerNameSearch(this string filter)
        {
            var match = LastInteger.Match(filter ?? string.Empty);
            return match.Success && int.TryParse(match.Groups[1].Value, out var number) ? number : null;
        }

        /// <summary>The ids the filter names: the number at its end, if any.</summary>
        public static List<int> LastIntegerIdSearch(this string filter)
        {
            var number = filter.LastIntegerNameSearch();
            return number == null ? new List<int>() : new List<int> { number.Value };
        }
    }
}
