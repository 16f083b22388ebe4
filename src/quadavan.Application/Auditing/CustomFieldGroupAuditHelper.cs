using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Localization;
using Newtonsoft.Json.Linq;

namespace quadavan.Auditing
{
    /// <summary>
    /// Audit of a card holder's custom field values (the UserDefinedDataDtos array): each value is one entry
    /// keyed by its custom field id, so a changed value is logged as old and new text of that field.
    /// </summary>
    public class CustomFieldGroupAuditHelper : GroupAuditHelper
    {
        public CustomFieldGroupAuditHelper(ILocalizationManager localizationManager) : base(localizationManager)
        {
        }

        protected override Task DoTuple(string parentFieldName, List<Tuple<string, string>> list, JObject content)
        {
            var id = content.GetValue("Id", StringComparison.OrdinalIgnoreCase);
            var values = new[] { "Text", "Number", "DateTime1", "DateTime2" }
                .Select(name => content.GetValue(name, StringComparison.OrdinalIgnoreCase))
                .Where(v => v != null && v.Type != JTokenType.Null && $"{v}" != "")
                .Select(v => $"{v}");
            list.Add(new Tuple<string, string>(parentFieldName,
                $"{_localizationSource.GetString("CustomField")} {id}, {string.Join(", ", values)}"));
            return Task.CompletedTask;
        }
    }
}
