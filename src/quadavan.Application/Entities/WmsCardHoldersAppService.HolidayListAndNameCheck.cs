/*
 * Rebuilds a holiday's cardholder selection and looks up cardholders by imported card data.
 * ResetHolidayCardholderList resets the assigned list through the list service, then marks as
 * checked every record mapped to the given record id and map type. CheckCardholderName finds the
 * cardholders behind matching credentials and returns the result of UpdateCardHolderName.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        public async Task ResetHolidayCardholderList(InitListDto initListDto)
        {
            //Reset the assigned holiday to reflect here
            await _listAppService.InitialiseAssignedList(initListDto);
            // Every device type other than MELLALIO is treated as a fingerprint device.
            var mellalioMapType = initListDto.DeviceType == DeviceType.MELLALIO ? MELLALIOMapType.card : MELLALIOMapType.finger;
            // The join and filter only build a query, which runs at ToListAsync; the enum casts to
            // int compare the map type by numeric value.
            var allItems = _mellalioRepository.GetAll()
                .Join(
                    _mellalioMapRepository.GetAll(),
                    mellalio => mellalio.Id,
                    cagmap => cagmap.MELLALIOId,
                    (mellalio, cagmap) => new { mellalio, cagmap }
                )
                .Where(row => row.cagmap.PrimaryId == initListDto.RecordId && (int)row.cagmap.MapType == (int)mellalioMapType);
            // Each mapped record becomes a checked item; if nothing is mapped, the list is empty.
            var selectList = await allItems
                .Select(row => new ListItem()
                {
                    Id = row.mellalio.Id,
                    Checked = true
                })
                .ToListAsync();
            var selection = new ListSelectionDto()
            {
                ListItems = selectList
            };


            // Runs after InitialiseAssignedList, so the checked items are applied to the list it
            // has just reset.
            await _listAppService.UpdateSelection(selection);
        }

        public async Task<bool> CheckCardholderName(quadavanDbContext db, ImportedCardholder importedCardholder)
        {
            // Passed unexecuted to UpdateCardHolderName: cardholders of every non-deleted
            // credential whose RawData equals the imported card data.
            var cardHolders = db.Credentials
                .Join(
                    db.CardHolders,
                    card => card.CardHolderId,
                    ch => ch.Id,
                    (card, ch) => new { card, ch }
                )
                .Where(row => !row.card.IsDeleted && row.card.RawData == importedCardholder.RawCardData)
                .Select(row => row.ch);
            return await UpdateCardHolderName(db, importedCardholder, cardHolders);
        }
    }
}
