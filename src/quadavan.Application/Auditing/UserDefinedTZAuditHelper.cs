/*
 * Group audit helper that writes a nested time-zone segment as a single readable audit value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Localization;
using Newtonsoft.Json.Linq;
using quadavan.ServiceCore.Shared;

namespace quadavan.Auditing
{
    public class UserDefinedTzAuditHelper : GroupAuditHelper
    {
        public UserDefinedTzAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {

        }

        /// <summary>
        /// Overrides the base tuple step. The JSON object is read as a TimezoneSegment, turned into
        /// text by ConvertSegmentToString, and added as one pair under the parent field name. The
        /// work is synchronous, so the method returns a completed task.
        /// </summary>
        protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            var timeZone = AuditHelper.ConvertSegmentToString(System.Text.Json.JsonSerializer.Deserialize<TimezoneSegment>(content.ToString()));
            list.Add(new Tuple<string, string>(parentFieldName, timeZone));
            return Task.CompletedTask;
        }
    }
}
