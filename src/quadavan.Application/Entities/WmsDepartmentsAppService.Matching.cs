using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDepartmentsAppService
    {
        /// <summary>
        /// The custom fields whose translated labels contain the filter (ignoring case); the labels are
        /// translated here, so the match cannot run in the database.
        /// </summary>
        private async Task<List<int>> GetMathedListAsync(string filter)
        {
            var customFields = await _customFieldRepository.GetAll()
                .Select(x => new { x.Id, x.ResourceLabels })
                .ToListAsync();

            return customFields
                .Where(x => !string.IsNullOrEmpty(x.ResourceLabels)
                    && TranslateResourceLabels(x.ResourceLabels).Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Id)
                .ToList();
        }

        /// <summary>
        /// Whether the operator has ticked "select all" in the list (the ListSelection row with ItemId
        /// 0); the other ticked rows are then the ones left out.
        /// </summary>
        private Task<bool> GetSelectedAllTemplateAsync(int userId, MappingType mapType, List<int> matchedIds)
        {
            return _customMapRepository.GetAll()
                .AnyAsync(x => x.MapType == MappingType.ListSelection && x.PrimaryId == userId && x.ItemId == 0);
        }
    }
}
