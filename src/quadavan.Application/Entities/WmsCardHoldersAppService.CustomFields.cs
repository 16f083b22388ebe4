using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService
    {
        /// <summary>
        /// Fills CustomFieldsInfo of each listed card holder with its custom field values (the custom map
        /// rows CreateOrEdit writes), formatted by FormatCustomFieldValue and ";"-separated, as
        /// FillCustomFieldsForExportAsync (WmsCardHoldersAppService.7.cs) does. All rows of the listed card
        /// holders are loaded once, then filtered per item in memory.
        /// </summary>
        private async Task EnrichWithCustomFieldsInfoAsync(List<CardHolderForViewDto> items)
        {
            if (items.Count == 0)
                return;

            var ids = items.Select(x => x.Id).ToList();

            var cardHolderCustomValues = await (
                from m in _customMapRepository.GetAll()
                join cf in _customFieldRepository.GetAll() on m.ItemId equals cf.Id
                where m.MapType == MappingType.Cardholder && ids.Contains(m.PrimaryId)
                select new
                {
                    m.PrimaryId,
                    cf.CustomType,
                    m.Text,
                    m.Number,
                    m.DateTime1,
                    m.DateTime2
                }
            ).ToListAsync();

            foreach (var item in items)
            {
                // Values that format to empty are dropped, so ";" never appears doubled or at the ends.
                var values = cardHolderCustomValues
                    .Where(x => x.PrimaryId == item.Id)
                    .Select(x => FormatCustomFieldValue(x.CustomType, x.Text, x.Number, x.DateTime1, x.DateTime2))
                    .Where(v => !string.IsNullOrEmpty(v));

                item.CustomFieldsInfo = string.Join(";", values);
            }
        }
    }
}
