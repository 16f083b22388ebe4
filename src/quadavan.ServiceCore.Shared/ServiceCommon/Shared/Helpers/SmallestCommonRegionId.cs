/*
 * Picks one int from two lists of ids, normally the smallest id both share, with null or empty
 * input and the value 1 in either list handled first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.ServiceCommon.Shared.Helpers;
public class SmallestCommonRegionId
{
    public static int FindSmallestCommonRegionId(List<int> list1, List<int> list2)
    {
        if (list1 == null || list2 == null || list1.Count == 0 || list2.Count == 0)
            return 2;

        bool list1HasOne = list1.Contains(1);
        bool list2HasOne = list2.Contains(1);

        if (list1HasOne && list2HasOne)
            return 2;

        // For example, list1 {1,4} and list2 {9,6} give 6, the other list's minimum, even though 6
        // is not in both.
        if (list1HasOne)
            return list2.Min();

        if (list2HasOne)
            return list1.Min();

        // Use HashSet for O(1) lookup to find common IDs
        HashSet<int> set1 = new HashSet<int>(list1);
        int? minCommon = null;

        // With list1 {3,5,7} and list2 {7,5}, the scan gives 5, and with no common id the result
        // is 2.
        foreach (int id in list2)
        {
            if (set1.Contains(id))
            {
                if (minCommon == null || id < minCommon)
                    minCommon = id;
            }
        }

        return minCommon ?? 2;
    }

}
