/*
 * Audits changes to per-bus OSDP LED feature settings held as JSON arrays. CompareArrays pairs old
 * and new entries by bus id. A bus found on only one side is logged as a whole against "None".
 * Buses on both sides have their LED lists compared as rendered text, with one log line per bus
 * only when the text differs. Each LED is rendered as its number plus colour, model and function
 * names from the base class's enum tables, falling back to the raw number.
 */
using Abp.Localization;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public class OsdpLedFeaturesAuditHelper : AuditHelper
    {
        public OsdpLedFeaturesAuditHelper(ILocalizationManager localizationManager)
            : base(localizationManager)
        {
        }

        public void SetUmsAuditInfo(UmsAuditInfo umsAuditInfo)
        {
            _umsAuditInfo = umsAuditInfo;
        }

        protected override void CompareArrays(string parentFieldName, JArray oldArr, JArray newArr, List<Tuple<string, string>> oldStrArr, List<Tuple<string, string>> newStrArr)
        {
            // Property names are accepted in PascalCase or camelCase, and an entry without a bus
            // id is keyed "0". Two entries with the same key, such as two without an id, make
            // ToDictionary throw an ArgumentException.
            var oldByBus = oldArr.Children<JObject>().ToDictionary(
                o => o["BusId"]?.ToString() ?? o["busId"]?.ToString() ?? "0");
            var newByBus = newArr.Children<JObject>().ToDictionary(
                o => o["BusId"]?.ToString() ?? o["busId"]?.ToString() ?? "0");

            // The union holds each bus id once, old-side ids first, so a bus found on only one
            // side is still visited.
            var allBusIds = oldByBus.Keys.Union(newByBus.Keys);

            foreach (var busId in allBusIds)
            {
                string busLabel = "Bus " + busId;
                oldByBus.TryGetValue(busId, out var oldBusEntry);
                newByBus.TryGetValue(busId, out var newBusEntry);

                if (oldBusEntry == null)
                {
                    AddFieldAuditLog(parentFieldName + " " + busLabel, "None", LedEntryToString(newBusEntry));
                    continue;
                }

                if (newBusEntry == null)
                {
                    AddFieldAuditLog(parentFieldName + " " + busLabel, LedEntryToString(oldBusEntry), "None");
                    continue;
                }

                var oldLeds = (oldBusEntry["LedFeatureList"] ?? oldBusEntry["ledFeatureList"]) as JArray;
                var newLeds = (newBusEntry["LedFeatureList"] ?? newBusEntry["ledFeatureList"]) as JArray;

                // If either side lacks an LED list array, nothing is logged for that bus.
                if (oldLeds != null && newLeds != null)
                {
                    CompareLedFeatureLists(parentFieldName + " " + busLabel + " LedFeatureList", oldLeds, newLeds);
                }
            }
        }

        private void CompareLedFeatureLists(string fieldName, JArray oldArr, JArray newArr)
        {
            string oldStr = LedListToString(oldArr);
            string newStr = LedListToString(newArr);
            
            // The comparison is on the joined text, so the same LEDs in a different order count as
            // a change and produce one log line for the whole list.
            if (oldStr != newStr)
            {
                AddFieldAuditLog(fieldName, oldStr, newStr);
            }
        }

        private string LedListToString(JArray arr)
        {
            return string.Join("; ", arr.Children<JObject>().Select(LedFeatureToString));
        }

        private string LedFeatureToString(JObject item)
        {
            // Missing values default to 0. For example, {LedNumber:2, LedColour:1} renders as "Led
            // 2" followed by the names for colour 1 and for model and function 0, or those numbers
            // where no name exists.
            int ledNumber = (int)(item["LedNumber"] ?? item["ledNumber"] ?? 0);
            int ledColour = (int)(item["LedColour"] ?? item["ledColour"] ?? 0);
            int ledModel = (int)(item["LedModel"] ?? item["ledModel"] ?? 0);
            int ledFunction = (int)(item["LedFeatureFunction"] ?? item["ledFeatureFunction"] ?? 0);

            return $"Led {ledNumber} {LedColourName(ledColour)} {LedModelName(ledModel)} {LedFunctionName(ledFunction)}";
        }

        private string LedEntryToString(JObject entry)
        {
            var ledList = (entry["LedFeatureList"] ?? entry["ledFeatureList"]) as JArray;
            if (ledList == null) return string.Empty;
            return string.Join("; ", ledList.Children<JObject>().Select(LedFeatureToString));
        }

        private string LedColourName(int value)
        {
            return GetLedColourEnums().TryGetValue(value, out var name) ? name : value.ToString();
        }

        private string LedModelName(int value)
        {
            return GetLedModelEnums().TryGetValue(value, out var name) ? name : value.ToString();
        }

        private string LedFunctionName(int value)
        {
            return GetLedFunctionEnums().TryGetValue(value, out var name) ? name : value.ToString();
        }
    }
}
