using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>Who the custom fields are shown to.</summary>
    public enum CustomAccessType
    {
        Management
    }

    public partial class WmsCardHoldersAppService
    {
        /// <summary>
        /// The custom fields of one kind of item (card holder fields here) with the item's values (the custom
        /// map rows CreateOrEdit writes: PrimaryId the item, ItemId the field), as a JSON array; a field in
        /// <paramref name="customFieldsRequiredByGroup"/> is marked required. The fields carry no access or
        /// hidden flags, so every field is listed for every access type.
        /// </summary>
        private async Task<string> GetCustomFieldsAndValuesAsJson(int itemId, CustomDataType itemType, CustomAccessType accessType, bool includeHidden,
            List<int> customFieldsRequiredByGroup = null)
        {
            var values = await _customMapRepository.GetAll()
                .Where(m => m.MapType == MappingType.Cardholder && m.PrimaryId == itemId)
                .ToListAsync();

            var fields = await _customFieldRepository.GetAll()
                .Where(f => f.ItemType == (int)itemType)
                .OrderBy(f => f.Id)
                .ToListAsync();

            return JsonSerializer.Serialize(fields.Select(f =>
            {
                var value = values.FirstOrDefault(v => v.ItemId == f.Id);
                return new
                {
                    f.Id,
                    f.CustomType,
                    f.ResourceLabels,
                    Required = customFieldsRequiredByGroup?.Contains(f.Id) == true,
                    value?.Text,
                    value?.Number,
                    value?.DateTime1,
                    value?.DateTime2
                };
            }));
        }
    }
}
