/*
 * Compares an old and a new sequence, whose element types may differ, using a caller-supplied
 * areEqual function. One group of methods assumes changes are positional, with additions and
 * removals at the ends or matched by index. Another group of properties does set-style matching
 * through areEqual. GetRemovedItemsList stores its result in deletedItems, which
 * GetUpdatedItemsList then reads, so the removal method must be called before the update method.
 */
using Abp.Collections.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace quadavan.Auditing
{
    public class ChangesTracker<T1, T2>
    {
        private readonly IEnumerable<T1>? oldValues;
        private readonly IEnumerable<T2>? newValues;
        private readonly Func<T1, T2, bool> areEqual;

        /// <summary>
        /// Filled only by GetRemovedItemsList and cleared on each of its calls. GetUpdatedItemsList
        /// reads it.
        /// </summary>
        private List<T1> deletedItems;

        public ChangesTracker(
            IEnumerable<T1>? oldValues,
            IEnumerable<T2>? newValues,
            Func<T1, T2, bool> areEqual)
        {
            this.oldValues = oldValues;
            this.newValues = newValues;
            this.areEqual = areEqual;
            deletedItems = new List<T1>();
        }

        /// <summary>
        /// Returns the new items past the old count. For example, 3 old and 5 new items yield the
        /// last 2 new ones. Returns null when the new sequence is not longer.
        /// </summary>
        public IEnumerable<T2>? GetAddedItemsList()
        {
            var oldCount = oldValues.IsNullOrEmpty() ? 0 : oldValues.ToList().Count();
            var newCount = newValues.IsNullOrEmpty() ? 0 : newValues.ToList().Count();

            if (newCount > oldCount)
            {
                var skipCount = oldCount;
                return newValues.Skip(skipCount);
            }
            return null;
        }
        /// <summary>
        /// Runs only when old is longer than new. It keeps each old item that matches no new item
        /// under areEqual, which is an O(old×new) scan, and returns null otherwise.
        /// </summary>
        public IEnumerable<T1> GetRemovedItemsList()
        {
            var oldValuesList = oldValues.IsNullOrEmpty() ? new List<T1>() : oldValues!.ToList();
            var newValuesList = newValues.IsNullOrEmpty() ? new List<T2>() : newValues!.ToList();

            var oldCount = oldValuesList.Count();
            var newCount = newValuesList.Count();
            deletedItems.Clear();
            if (oldCount > newCount)
            {

                for (int i = 0; i < oldCount; i++)
                {
                    var existed = false;
                    for (int j = 0; j < newCount; j++)
                    {
                        if (areEqual(oldValuesList[i], newValuesList[j]))
                        {
                            existed = true;
                            break;
                        }
                    }
                    if (!existed)
                        deletedItems.Add(oldValuesList[i]);

                }

                return deletedItems;
            }
            return null;
        }

        public List<Tuple<T1, T2>> GetUpdatedItemsList()
        {
            var oldValuesList = oldValues.IsNullOrEmpty() ? new List<T1>() : oldValues!.ToList();
            var newValuesList = newValues.IsNullOrEmpty() ? new List<T2>() : newValues!.ToList();
            var newCount = newValuesList.Count();

            // Contains uses T1's default equality, not areEqual. For example, with old [A,B,C],
            // new [A,C] and B deleted, the remaining [A,C] pair index-by-index with the new list.
            var remainingOldValues = oldValuesList.Where(o => !deletedItems.Contains(o)).ToList(); // only include old values after deleted ones. its safe to just remove based on position since removals are always done after updates.

            List<Tuple<T1, T2>> output = new List<Tuple<T1, T2>>();
            // Stops at the shorter of the two lists. Only pairs that areEqual reports as different
            // are returned.
            for (int i = 0; i < remainingOldValues.Count() && i < newCount; i++)
            {
                var oldValue = remainingOldValues[i];
                var newValue = newValuesList[i];
                if (!areEqual(oldValue, newValue))
                    output.Add(new Tuple<T1, T2>(oldValue, newValue));
            }

            return output;
        }




        // this code can be used when we are don't have the simple case of updates, removal and additions all at the end of the lists. 
        public IEnumerable<T2> AddedItems
        {
            get
            {
                // Both sequences must be non-null here, since LINQ throws on a null source. This
                // returns new items that no old item matches.
                return newValues.Where(n => oldValues.All(o => !areEqual(o, n)));
            }
        }


        public IEnumerable<T1> RemovedItems
        {
            get
            {
                // Returns old items that no new item matches.
                return oldValues.Where(n => newValues.All(o => !areEqual(n, o)));
            }
        }

        public IEnumerable<T1> UpdatedItems
        {
            get
            {
                // Returns old items that at least one new item matches under areEqual.
                return oldValues.Where(n => newValues.Any(o => areEqual(n, o)));
            }
        }

        /// <summary>
        /// Returns the old items past the new count, or null when old is not longer.
        /// </summary>
        public IEnumerable<T1>? GetRemovedItems()
        {
            var oldCount = oldValues.IsNullOrEmpty() ? 0 : oldValues.ToList().Count();
            var newCount = newValues.IsNullOrEmpty() ? 0 : newValues.ToList().Count();

            if (oldCount > newCount)
            {
                var skipCount = newCount;
                return oldValues.Skip(skipCount);
            }
            return null;
        }

        /// <summary>
        /// Pairs old and new by index up to the shorter length, without applying areEqual.
        /// </summary>
        public List<Tuple<T1, T2>> GetUpdatedItems()
        {
            var oldValuesList = oldValues.IsNullOrEmpty() ? new List<T1>() : oldValues!.ToList();
            var newValuesList = newValues.IsNullOrEmpty() ? new List<T2>() : newValues!.ToList();

            var oldCount = oldValuesList.Count();
            var newCount = newValuesList.Count();
            var min = Math.Min(oldCount, newCount);

            List<Tuple<T1, T2>> output = new List<Tuple<T1, T2>>();
            for (int i = 0; i < min; i++)
            {
                output.Add(new Tuple<T1, T2>(oldValuesList[i], newValuesList[i]));

            }

            return output;
        }


    }
}
