using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace quadavan.Entities
{
    public partial class CustomFieldsAppService
    {
        /// <summary>
        /// The custom fields whose translated labels contain the filter (ignoring case); the labels are
        /// translated here, so the match cannot run in the database. No filter matches none.
        /// </summary>
        private async Task<List<int>> GetListMatchText(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return new List<int>();
            }

            var customFields = await _customFieldRepository.GetAll()
                .Select(x => new { x.Id, x.ResourceLabels })
                .ToListAsync();

            return customFields
                .Where(x => !string.IsNullOrEmpty(x.ResourceLabels)
                    && TranslateResourceLabels(x.ResourceLabels).Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Id)
                .ToList();
        }

        /// <summary>The departments whose name contains the filter (ignoring case). No filter matches none.</summary>
        private async Task<List<int>> GetTextMatchIdList(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return new List<int>();
            }

            var upper = filter.ToUpper();
            return await _departmentRepository.GetAll()
                .Where(x => x.Name.ToUpper().Contains(upper))
                .Select(x => x.Id)
                .ToListAsync();
        }
    }
}
