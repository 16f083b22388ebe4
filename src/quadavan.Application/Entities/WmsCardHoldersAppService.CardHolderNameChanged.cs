/*
 * Finds cardholders whose non-deleted credentials carry the imported card's raw data, then hands
 * them to a name-update step for the result.
 */
using System.Linq;
using System.Threading.Tasks;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        private async Task<bool> CardHolderNameChanged(ImportedCardholder importedCardholder, quadavanDbContext db)
        {
            // Only builds the query, which IQueryable runs when enumerated; a cardholder linked to
            // several matching credentials appears once per match.
            IQueryable<CardHolder> query = from card in db.Credentials
                                           join ch in db.CardHolders on card.CardHolderId equals ch.Id
                                           where !card.IsDeleted && card.RawData == importedCardholder.RawCardData
                                           select ch;

            // The returned flag comes entirely from UpdateCardHolderName.
            return await UpdateCardHolderName(db, importedCardholder, query);
        }
    }
}
