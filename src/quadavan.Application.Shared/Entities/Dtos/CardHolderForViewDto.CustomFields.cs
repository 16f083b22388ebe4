/*
 * Adds the card holder's custom field values to the view DTO. The list starts empty, so a card
 * holder with no custom fields gives an empty list, not null.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public partial class CardHolderForViewDto
    {
        /// <summary>The card holder's custom field values, one per field (WmsCardHoldersAppService.EnrichWithCustomFieldsInfoAsync).</summary>
        public List<CardHolderEditCustomFieldDto> CustomFieldsList { get; set; } = new List<CardHolderEditCustomFieldDto>();
    }

    public class CardHolderEditCustomFieldDto
    {
        public int CustomFieldId { get; set; }

        public string Label { get; set; }

        public string CustomValue { get; set; }

        public int? Property1 { get; set; }

        public string Property2 { get; set; }
    }
}
