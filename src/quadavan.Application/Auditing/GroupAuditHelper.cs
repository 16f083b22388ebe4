/*
 * Turns two JSON arrays of records into audit entries for additions, removals and edits. In
 * CompareArrays, DoTuple turns each object element of the old and new arrays into a (field name,
 * text) tuple. Tuples present in both lists are removed, and the rest are matched by GetKey, which
 * takes the text before the first comma. The base DoTuple adds nothing, so subclasses override it
 * to choose what text each element produces.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.Service;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public class GroupAuditHelper : AuditHelper
    {
        public GroupAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        /// <summary>
        /// Example: old text "Address:1, Name:A" and new texts "Address:1, Name:B" and "Address:2,
        /// Name:C" give one update for key "Address:1" and one addition for key "Address:2".
        /// </summary>
        protected override void CompareArrays(string parentFieldName, JArray oldArr, JArray newArr, List<Tuple<string, string>> oldStrArr, List<Tuple<string, string>> newStrArr)
        {
            // The override is synchronous, so it waits on DoTuples here. Both lists must be filled
            // before common items are removed and keys are compared.
            DoTuples(parentFieldName, oldArr, newArr, oldStrArr, newStrArr).GetAwaiter().GetResult();

            // The lists are passed by ref, so the loops below use whatever lists RemoveCommonItems
            // leaves in the variables.
            RemoveCommonItems(ref oldStrArr, ref newStrArr);
            
            #region Detect changed items and updated items
            var updatedItems = new List<Tuple<Tuple<string, string>, Tuple<string, string>>>();
            var addedItems = new List<Tuple<string, string>>();

            // addedTuples: Items in newStrArr that don't exist in oldStrArr
            foreach (var item in newStrArr)
            {
                var newItemKey = GetKey(item);
                if (oldStrArr.FirstOrDefault(o => {
                    var oldItemKey = GetKey(o);
                    return oldItemKey == newItemKey;
                }) == null)
                {
                    addedItems.Add(item);
                }
            }

            // Old tuples whose key has no match among the new tuples are removals.
            var removedItems = oldStrArr.Where(oldItem =>
            {
                return !newStrArr.Any(newItem =>
                {
                    return GetKey(newItem) == GetKey(oldItem);
                });
            }).ToList();

            // updatedTuples: Items that exist in both but have different value at Item2
            foreach (var item in newStrArr)
            {
                var newItemKey = GetKey(item);
                // If several old tuples share a key, FirstOrDefault picks the first one whose text
                // differs from the new tuple.
                var updatedItem = oldStrArr.FirstOrDefault(o => {
                    var oldItemKey = GetKey(o);
                    return oldItemKey == newItemKey && o.Item2 != item.Item2;
                });
                if (updatedItem != null)
                {
                    updatedItems.Add(new Tuple<Tuple<string, string>, Tuple<string, string>>(updatedItem, item));
                }
            }
            #endregion



            if (addedItems != null)
            {
                foreach (var item in addedItems)
                {
                    // Additions with empty text are skipped, so an element that DoTuple rendered
                    // as "" is never logged as added. Removals have no such check.
                    if (!string.IsNullOrEmpty(item.Item2))
                    {
                        AddFieldAuditLog(item.Item1 ?? "", "None", item.Item2);
                    }
                }
            }

            if (removedItems != null)
            {
                foreach (var item in removedItems)
                {
                    AddFieldAuditLog(item.Item1 ?? "", item.Item2, "None");
                }
            }

            if (updatedItems != null)
            {
                foreach (var item in updatedItems)
                {
                    var oldItem = item.Item1;
                    var newItem = item.Item2;

                    // If either side holds a JSON object, the entry goes to DoJsonDiff for a
                    // field-level diff. Otherwise the old and new texts are logged as they are.
                    if (IsJObject(oldItem.Item2) || IsJObject(newItem.Item2))
                    {
                        DoJsonDiff(oldItem.Item2, newItem.Item2, oldItem.Item1 ?? "");
                    } else
                    {
                        AddFieldAuditLog(oldItem.Item1 ?? "", oldItem.Item2, newItem.Item2);
                    }
                }
            }
        }

        /// <summary>
        /// Only elements that are JObjects are visited, so scalar or nested-array elements produce
        /// no tuples. The old array is processed before the new one.
        /// </summary>
        protected virtual async Task DoTuples(string parentFieldName, JArray oldArr, JArray newArr, 
            List<Tuple<string, string>> oldStrArr,
            List<Tuple<string, string>> newStrArr)
        {
            foreach (var item in oldArr.Children<JObject>())
            {
                await DoTuple(parentFieldName, oldStrArr, item);
            }
            foreach (var item in newArr.Children<JObject>())
            {
                await DoTuple(parentFieldName, newStrArr, item);
            }
        }

        protected virtual Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JToken content)
        {
            return Task.CompletedTask;
        }
        protected virtual Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            return Task.CompletedTask;
        }

        public void SetUmsAuditInfo(UmsAuditInfo umsAuditInfo)
        {
            _umsAuditInfo = umsAuditInfo;
        }

        /// <summary>
        /// Splits on commas, trims each part and returns the first one. For example, "Address:5,
        /// Name:Hall" gives "Address:5", and text without a comma is returned whole. A null value
        /// throws on Split.
        /// </summary>
        public static string GetKey(string value)
        {
            return value.Split(',').Select(part => part.Trim()).ToArray()[0];
        }

        /// <summary>
        /// This method is virtual, so a subclass can match items by something other than the first
        /// comma-separated part of Item2.
        /// </summary>
        protected virtual string GetKey(Tuple<string, string> item)
        {
            return GetKey(item.Item2);
        }

        private object PrintStrArr(List<Tuple<string, string>> strArr)
        {
            string content = "";
            foreach (var item in strArr)
            {
                content += $"{item}\r\n";
            }
            return content;
        }


        /// <summary>
        /// Pairs the lists by position only when they have the same count and every pair has the
        /// same Item1. In that case each pair is logged as one change, skipping pairs where either
        /// text is empty. With equal counts but mismatched keys, the items are logged as separate
        /// additions and removals. With different counts or a null list, nothing is logged.
        /// </summary>
        private void HandleSameAddedRemovedKeys(List<Tuple<string, string>> addedItems, List<Tuple<string, string>> removedItems)
        {
            if (addedItems != null && removedItems != null &&  addedItems.Count == removedItems.Count)
            {
                bool allKeysSame = true;
                for (int i = 0; i < addedItems.Count; i++)
                {
                    if (addedItems[i].Item1 != removedItems[i].Item1)
                    {
                        allKeysSame = false;
                        break;
                    }
                }


                if (allKeysSame)
                {
                    for (int i = 0; i < addedItems.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(addedItems[i].Item2) && !string.IsNullOrEmpty(removedItems[i].Item2))
                        {
                            AddFieldAuditLog(addedItems[i].Item1 ?? "", removedItems[i].Item2, addedItems[i].Item2);
                        }
                    }
                } else
                {
                    if (addedItems != null)
                    {
                        foreach (var item in addedItems)
                        {
                            if (!string.IsNullOrEmpty(item.Item2))
                            {
                                AddFieldAuditLog(item.Item1 ?? "", "None", item.Item2);
                            }
                        }
                    }

                    if (removedItems != null)
                    {
                        foreach (var item in removedItems)
                        {
                            AddFieldAuditLog(item.Item1 ?? "", item.Item2, "None");
                        }
                    }
                }
            }
        }
    }
}
