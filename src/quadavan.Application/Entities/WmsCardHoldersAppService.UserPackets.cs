using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The controller users of one card holder: each of its credentials on each controller whose
    /// access group (ControllerAccessGroup) is mapped to the card holder, directly or through its
    /// linked UAG, with the user number the controller gave the credential (null when none yet).
    /// </summary>
    public partial class WmsCardHoldersAppService
    {
        /// <summary>The controller users of every card holder.</summary>
        private IQueryable<UserPacket> GetUserPacketsForCardholder()
        {
            return BuildUserPacketsQuery(null, _cardHolderRepository.GetAll(), _mellalioMapRepository.GetAll(),
                _mellalioRepository.GetAll(), _credentialRepository.GetAll(), _userNumberRepository.GetAll());
        }

        private IQueryable<UserPacket> GetUserPacketsForCardholder(int cardHolderId)
        {
            return BuildUserPacketsQuery(cardHolderId, _cardHolderRepository.GetAll(), _mellalioMapRepository.GetAll(),
                _mellalioRepository.GetAll(), _credentialRepository.GetAll(), _userNumberRepository.GetAll());
        }

        /// <summary>
        /// The users of the card holder that have a user number on a controller which none of the
        /// new UAG's access groups is on: they are to be deleted from those controllers.
        /// </summary>
        private async Task<List<UserPacket>> BuildBulkDeletePacketsForUagChangedAsync(quadavanDbContext db, int cardHolderId, int newUagId)
        {
            var newUagControllerIds = from map in db.MELLALIOMaps
                                      join mellalio in db.ControllerAccessGroups on map.MELLALIOId equals mellalio.Id
                                      where map.MapType == MELLALIOMapType.UAG && map.PrimaryId == newUagId
                                      select mellalio.ControllerId;

            return await BuildUserPacketsQuery(cardHolderId, db.CardHolders, db.MELLALIOMaps, db.ControllerAccessGroups,
                    db.Credentials, db.UserNumbers)
                .Where(user => user.UserNo != null && !newUagControllerIds.Contains(user.ControllerId))
                .ToListAsync();
        }

        private static IQueryable<UserPacket> BuildUserPacketsQuery(int? cardHolderId, IQueryable<CardHolder> cardHolders,
            IQueryable<MELLALIOMap> mellalioMaps, IQueryable<ControllerAccessGroup> mellalios,
            IQueryable<WmsCredential> credentials, IQueryable<UserNumber> userNumbers)
        {
            return from holder in cardHolders
                   where cardHolderId == null || holder.Id == cardHolderId
                   from map in mellalioMaps
                   where (map.MapType == MELLALIOMapType.Cardholder && map.PrimaryId == holder.Id)
                      || (map.MapType == MELLALIOMapType.UAG && holder.UAGLinked == true && map.PrimaryId == holder.UAGId)
                   join grp in mellalios on map.MELLALIOId equals grp.Id
                   join cred in credentials on holder.Id equals cred.CardHolderId
                   select new UserPacket
                   {
                       Id = holder.Id,
                       UAGId = holder.UAGId,
                       UAGLinked = holder.UAGLinked,
                       PanelUserName = holder.PanelUserName,
                       FirstName = holder.FirstName,
                       LastName = holder.LastName,
                       Email = holder.Email,
                       WebPassword = holder.WebPassword,
                       Flags = cred.Flags,
                       RawData = cred.RawData,
                       StartDate = cred.StartDate,
                       EndDate = cred.EndDate,
                       Status = cred.Status,
                       CardId = cred.Id,
                       CardName = cred.Name,
                       CredentialGroupId = cred.CredentialGroupId,
                       ControllerId = grp.ControllerId,
                       PanelAccessGroups = grp.MELLALIOUniqueKey,
                       TenantId = holder.TenantId,
                       UserNo = userNumbers.Where(n => n.ControllerId == grp.ControllerId && n.CredentialId == cred.Id)
                                    .Select(n => (int?)n.UserNo).FirstOrDefault(),
                       PinCode = userNumbers.Where(n => n.ControllerId == grp.ControllerId && n.CredentialId == cred.Id)
                                    .Select(n => n.PinCode).FirstOrDefault(),
                   };
        }
    }
}
