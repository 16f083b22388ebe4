using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class CustomFieldsAppService
    {
        /// <summary>
        /// The custom fields that card holder data is kept for: in the Sensei trace store (custom maps of type
        /// SenseiTraceDataToCardHolder) and in the Sensei safe store (the card holders' own values, custom maps of
        /// type Cardholder), one per field and store, with the field's label.
        /// </summary>
        public async Task<List<CustomFieldStoreDefinitionDto>> GetAllSenseiStoreCustomFieldDefinitions(quadavanEntityBaseDto input)
        {
            var mapTypes = new List<MappingType>();
            if (input.IncludeSenseiTrace)
                mapTypes.Add(MappingType.SenseiTraceDataToCardHolder);
            if (input.IncludeSenseiSafe)
                mapTypes.Add(MappingType.Cardholder);

            var definitions = await (from m in _customMapRepository.GetAll()
                                     join cf in _customFieldRepository.GetAll() on m.ItemId equals cf.Id
                                     where mapTypes.Contains(m.MapType)
                                     select new { cf.Id, cf.ResourceLabels, m.MapType }).Distinct().ToListAsync();

            return definitions.Select(d => new CustomFieldStoreDefinitionDto
            {
                CustomFieldId = d.Id,
                LabelName = GetFieldLabel(d.ResourceLabels, 0),
                CustomFieldDefinition = new CustomFieldDefinitionDto { MapType = d.MapType }
            }).ToList();
        }

        /// <summary>
        /// Every custom field, with its label, and the custom map of one of mapTypes that is kept for the field
        /// itself (ItemId the field): its text is the field's fixed value and its number picks which of the
        /// field's labels is shown.
        /// </summary>
        public async Task<List<CustomFieldMappedDto>> GetListByMapType(params MappingType[] mapTypes)
        {
            var fields = await _customFieldRepository.GetAll().ToListAsync();
            var fieldIds = fields.Select(f => f.Id).ToList();
            var maps = await _customMapRepository.GetAll()
                .Where(m => mapTypes.Contains(m.MapType) && fieldIds.Contains(m.ItemId))
                .ToListAsync();

            return fields.Select(f =>
            {
                var map = maps.FirstOrDefault(m => m.ItemId == f.Id);
                return new CustomFieldMappedDto
                {
                    Id = f.Id,
                    Name = GetFieldLabel(f.ResourceLabels, 0),
                    CustomType = f.CustomType,
                    CustomMapped = map == null ? null : new CustomMappedDto
                    {
                        Text = map.Text,
                        Label = map.Number.HasValue ? GetFieldLabel(f.ResourceLabels, map.Number.Value) : null
                    }
                };
            }).ToList();
        }

        /// <summary>The label at index of a field's resource labels (JSON list of keys) in the default language; null when it has none there.</summary>
        private string GetFieldLabel(string resourceLabels, int index)
        {
            var labels = string.IsNullOrEmpty(resourceLabels) ? new List<string>() : JsonSerializer.Deserialize<List<string>>(resourceLabels);
            return index >= 0 && index < labels.Count ? GetLanguageText(labels[index]) : null;
        }
    }
}
