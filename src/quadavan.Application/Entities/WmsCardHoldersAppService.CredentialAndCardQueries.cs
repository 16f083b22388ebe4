/*
 * Builds read-only queries over credentials and cardholders, restricted to the ids the current
 * user may see, and counts the items mapped to one cardholder. GetCredentialInformation returns
 * one page of a cardholder's credentials, each joined with its credential group.
 * BuildCardHoldersQuery and BuildCardsQuery return deferred projections that callers in this
 * partial class can filter and page further. Both choose an id list the same way: every primary
 * access level assigned, when the user holds the see-all permission and did not ask for only their
 * own records; otherwise the current user's ControllerAccessLevelIds. A null or empty list gives
 * an empty result.
 */
using quadavan.Entities.Dtos;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using quadavan.Entities;
using Abp.Extensions;
using Abp.Domain.Repositories;
using System.Linq.Dynamic.Core;
using Microsoft.AspNetCore.Mvc;
using Abp.AspNetCore.Mvc.Authorization;
using Microsoft.Extensions.Configuration;
using quadavan.Entities.Common;
using quadavan.ServiceCore.Shared;
using quadavan.Authorization;
using quadavan.Configuration;

namespace quadavan.Entities
{
    [AbpAuthorize(AppPermissions.Pages_CardHolders, AppPermissions.Pages_Reports, "Pages.HistoryLogs")]
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        /// <summary>
        /// Both the total and the page come from the same join, so the total counts every match
        /// before paging.
        /// </summary>
        public async Task<PagedResultDto<CredentialForViewDto>> GetCredentialInformation(GetCredentialInput input)
        {
            var totalCount = 0;

            var credentialList = new List<CredentialForViewDto>();

            // A null, zero or negative CardholderId skips the database and returns a total of 0
            // with an empty list.
            if (input.CardholderId != null && input.CardholderId > 0)
            {
                // This is an inner join, so a credential whose CredentialGroupId matches no group
                // row is left out of both the count and the page.
                var filteredEntity = from o in _credentialRepository.GetAll()
                            join cred in _credGroupRepository.GetAll() on o.CredentialGroupId equals cred.Id
                            where o.CardHolderId == input.CardholderId
                            select new { o, cred };

                var filteredEntitys = from o in filteredEntity
                                      select new CredentialForViewDto()
                                      {
                                          CardHolderId = o.o.CardHolderId,
                                          UserCredType = (UserCredentialType)o.cred.Type,
                                          Name = o.o.Name,
                                          CredGroupName = o.cred.Name,
                                          RawData = o.o.RawData,
                                          StartDate = o.o.StartDate,
                                          EndDate = o.o.EndDate,
                                          Status = o.o.Status,
                                          CredentialGroupId = o.o.CredentialGroupId,
                                          Id = o.o.Id
                                      };
                // The count runs as its own query on the join before projection and before sorting
                // and paging are applied.
                totalCount = await filteredEntity.CountAsync();

                // Sorting is a Dynamic LINQ string that names properties of the DTO, not of the
                // entity, for example "Name desc"; when it is empty the page is sorted by
                // CredGroupName ascending, then PageBy applies the input's skip and take.
                credentialList = await filteredEntitys
                            .OrderBy(string.IsNullOrEmpty(input.Sorting) ? "CredGroupName asc" : input.Sorting)
                            .PageBy(input)
                            .ToListAsync();
            }
            return new PagedResultDto<CredentialForViewDto>(
                totalCount,
                credentialList);
        }
        /// <summary>
        /// The query is returned unexecuted; only the settings read and the permission lookups are
        /// awaited here.
        /// </summary>
        private async Task<IQueryable<CardHolderForViewDto>> BuildCardHoldersQuery(GetAllWmsCommonsInput input)
        {
            // Base query
            var query = _cardHolderRepository.GetAll();

            var canSeeAllCardholders = PermissionChecker.IsGranted(AppPermissions.Pages_CardHolders_CanSeeAllCardholders);

            // The stored setting is read as an int, with "0" used when no value is set.
            var expiredDelayDays = 
                await GetSettingValueForIntWithDefault(AppSettings.Configuration.ExpiredDelayDays, "0") ;

            // Only -1 turns the status filter off; 0, the default, or any other number keeps it
            // on, for example a setting of 3 still hides expired cardholders.
            var hideExpiredCardholders = expiredDelayDays != -1;
            // Owner filtering (unchanged idea)
            List<int> accessList;
            // The full list is used only when the permission is granted and isMyCardHolders
            // compares equal to false; in every other case the user's own list is used.
            if (canSeeAllCardholders && input.isMyCardHolders == false)
            {
                accessList = await GetAllPrimaryAccessLevelsAssingedAsync(UserMELLALIOType.CardHolderMELLALIOType);
            }
            else
            {
                var userPermissions = await GetCurrentUserPermissionInfo(UserMELLALIOType.CardHolderMELLALIOType);
                accessList = userPermissions.ControllerAccessLevelIds;
            }

            // With no ids the query is forced to return no rows rather than being left unfiltered.
            if (accessList != null && accessList.Count > 0)
            {
                query = query.Where(x => accessList.Contains(x.Id));
            }
            else
            {
                query = query.Where(x =>false);
            }

            //Dashboard cardholder empty screen issue
            if (hideExpiredCardholders == true)
            {
                // Any status other than these four, such as an expired one, is dropped from the
                // results.
                query = query.Where(z => z.Status == CardHolderStatus.Active || z.Status == CardHolderStatus.NotYetActive || z.Status == CardHolderStatus.EndDate ||
                 z.Status == CardHolderStatus.SuspendAccess);
            }

            // When SearchId is given the query narrows to at most that one cardholder; otherwise
            // it is left as is.
            query = query.WhereIf(
                input.SearchId.HasValue,
                e => e.Id == input.SearchId.Value
            );
            // Pin is filled from the cardholder Id, and EndDate comes from ExpireDate.
            return query.AsNoTracking()
                .Select(character => new CardHolderForViewDto
                {
                    Id = character.Id,
                    FirstName = character.FirstName,
                    LastName = character.LastName,
                    Pin = character.Id,
                    Status = character.Status,
                    StartDate = character.StartDate,
                    EndDate = character.ExpireDate,
                });
        }

        /// <summary>
        /// Uses the same access-list pattern as BuildCardHoldersQuery, but with the card permission
        /// and the device type, and it has no status filter or SearchId.
        /// </summary>
        private async Task<IQueryable<CredentialForViewDto>> BuildCardsQuery(ListCommonInput input)
        {
            var query = _credentialRepository.GetAll();

            var canSeeAllCards = PermissionChecker.IsGranted(AppPermissions.Pages_WMS_Card_CanSeeAllCards);
            // 2) Apply owner filter early (adds WHERE IN (...) when array is known)
            if (canSeeAllCards && input.isMyCards == false)
            {
                var accessList = await GetAllPrimaryAccessLevelsAssingedAsync(UserMELLALIOType.DeviceMELLALIOType);

                if (accessList != null && accessList.Count > 0)
                {
                    query = query.Where(x => accessList.Contains(x.Id));
                }
                else
                {
                    query = query.Where(x => false); // invalid filter maybe deleted from db.
                }
            }
            else
            {
                var userPermissions = await GetCurrentUserPermissionInfo(UserMELLALIOType.DeviceMELLALIOType);
                var accessList = userPermissions.ControllerAccessLevelIds;

                if (accessList != null && accessList.Count > 0)
                {
                    query = query.Where(x => accessList.Contains(x.Id));
                }
                else
                {
                    query = query.Where(x => false); // invalid filter maybe deleted from db.
                }
            }

            return query.AsNoTracking()
              .Select(character => new CredentialForViewDto
              {
                  Id = character.Id,
                  Name = character.Name,
                  CredentialGroupId = character.CredentialGroupId,
                  IsLost = character.Status == CredentialStatus.Void,
                  IsExpired = character.Status == CredentialStatus.Expired,
                  Status = character.Status,
                  RawData = character.RawData,
                  isAllowedCustomCardNumber = character.isAllowedCustomCardNumber,
                  StartDate = character.StartDate,
                  EndDate = character.EndDate,
              });
        }
        /// <summary>
        /// Returns 0 when no cardholder has the given id.
        /// </summary>
        private async Task<int> GetPrintCheckLevelViaMELLALIO(int cardholderId)
        {
            var currentCardholder = await _cardHolderRepository.FirstOrDefaultAsync(cardholderId);
            int checkLevel = 0;
            if (currentCardholder != null)
            {
                // A cardholder linked to a UAG is looked up through the UAG's map entries instead
                // of its own.
                MELLALIOMapType cagmaptype = currentCardholder.UAGLinked == true ? MELLALIOMapType.UAG : MELLALIOMapType.CardHolder;

                // When UAGLinked is true, UAGId must have a value; reading .Value on an empty
                // nullable throws InvalidOperationException.
                int primaryId = currentCardholder.UAGLinked == true ? currentCardholder.UAGId.Value : currentCardholder.Id;

                // Counts joined rows whose map entry matches both the primary id and the map type,
                // so a matching item with several map rows is counted once for each row.
                checkLevel = await _mellalioRepository.GetAll()
                .Join(_mellalioMapRepository.GetAll(),
                       mellalio => mellalio.Id,
                       cagmap => cagmap.MELLALIOId,
                       (mellalio, cagmap) => new { mellalio, cagmap })
                .Where(x => x.cagmap.PrimaryId == primaryId)
                .Where(x => x.cagmap.MapType == cagmaptype)
                .Select(x => x.mellalio)
                .CountAsync();
            }
            return checkLevel;
        }
    }
}
