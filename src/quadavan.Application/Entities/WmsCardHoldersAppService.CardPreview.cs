using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService
    {
        /// <summary>
        /// The card holder's value of one custom field for the card preview, from the custom map row that
        /// CreateOrEdit writes (PrimaryId the card holder, ItemId the custom field): text fields read
        /// Property1 and number fields read Property2. A field without a value gives an empty result.
        /// </summary>
        private async Task<CustomFieldData> GetPropertyFieldData(int cardHolderId, int customFieldId)
        {
            var map = await _customMapRepository.GetAll()
                .Where(x => x.MapType == MappingType.Cardholder && x.PrimaryId == cardHolderId && x.ItemId == customFieldId)
                .FirstOrDefaultAsync();

            return new CustomFieldData
            {
                Property1 = map?.Text,
                Property2 = map?.Number?.ToString()
            };
        }
    }
}
