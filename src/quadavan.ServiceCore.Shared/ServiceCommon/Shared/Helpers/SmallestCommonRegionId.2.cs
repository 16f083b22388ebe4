using System.Collections.Generic;
using System.Linq;

namespace quadavan.ServiceCommon.Shared.Helpers
{
    /// <summary>
    /// Picks one region id that is shared by two lists. Whenever no answer is found, it falls back
    /// to 2.
    /// </summary>
    public class SmallestCommonRegionId
    {
        /// <summary>
        /// Returns 2 for null, empty, or when both lists hold 1. If only one list holds 1, it
        /// returns the minimum of the other list. Otherwise it returns the smallest shared id, or 2
        /// when none is shared.
        /// </summary>
        public static int FindSmallestCommonRegionId(List<int> list1, List<int> list2)
        {
            // Handle null or empty lists
            if (list1 == null || list2 == null || list1.Count == 0 || list2.Count == 0)
            {
                return 2;
            }

            // Checking for 1 comes before the intersection, so a 1 in either list bypasses the
            // common-element search.
            var contains1list1 = list1.Contains(1);
            var contains1list2 = list2.Contains(1);
            
            if(contains1list1 && contains1list2)
            {
                return 2;
            }
            if(contains1list1)
            {
                // Note: The list1 has 1, but list 2 lacks, so return the minimum element in list2
                return list2.Min();
            }
            if(contains1list2)
            {
                // Note: The list1 lacks 1, but list 2 has, so return the minimum element in list1
                return list1.Min();
            }

            // The HashSet makes each lookup O(1), and duplicates in either list do not change the
            // result.
            var hashSet = new HashSet<int>(list1);
            int? smallestCommon = null;

            // For list1 [4,9,6] and list2 [6,4], the ids 6 and 4 both match, and 4 is kept.
            foreach (var number in list2)
            {
                if (hashSet.Contains(number))
                {
                    if (smallestCommon == null || number < smallestCommon)
                    {
                        smallestCommon = number;
                    }
                }
            }

            // When the lists share no id, for example [3] and [5], the result falls back to 2.
            return smallestCommon ?? 2;
        }
    }
}
