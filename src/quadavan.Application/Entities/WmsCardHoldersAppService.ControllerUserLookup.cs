using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
#if false // repeat of GetAllAssignedRegionsQuery in WmsCardHoldersAppService.RegionAssignmentAndBulkEdit.cs (the copy built)
        private async Task<IList<int>> GetAllAssignedRegionsQuery<T>(T param)
        {
            // param must be a ListCommonInput, or input is null here.
            var input = param as ListCommonInput;

            var result = (await GetAllRegionsAssignedQuery(input)).OrderBy(
                string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting
            );

            // At most 5000 ids are returned; any beyond that are left out.
            var defaultPage = new PagedResultRequestDto
            {
                MaxResultCount = 5000,
                SkipCount = 0
            };

            return (
                await result
                    .PageBy(defaultPage)
                    .ToListAsync()
            ).Select(x => x.Id).ToList();
        }
#endif

#if false // repeat of SelectAllUnassigned in WmsCardHoldersAppService.RegionAssignmentAndBulkEdit.cs (the copy built)
        protected override async Task<int> SelectAllUnassigned(ListCommonInput input)
        {
            var result =
                await UpdateSelectAll(input, GetAllUnassignedRegionsQuery, true);

            if (result.SelectedAll)
            {
                // When everything is selected, the count from UpdateSelectAll is subtracted from
                // the total of all unassigned regions, e.g. 120 unassigned minus 5 gives 115. The
                // total uses a fresh ListCommonInput, so the caller's filters do not narrow it.
                result.Count = await (await this.GetAllRegionsUnassignedQuery(new ListCommonInput())).CountAsync() - result.Count;
            }

            return result.Count;
        }
#endif

#if false // repeat of GetAllUnassignedRegionsQuery in WmsCardHoldersAppService.RegionAssignmentAndBulkEdit.cs (the copy built)
        private async Task<IList<int>> GetAllUnassignedRegionsQuery<T>(T param)
        {
            var input = param as ListCommonInput;

            var result = (await GetAllRegionsUnassignedQuery(input)).OrderBy(
                string.IsNullOrEmpty(input.Sorting) ? "name asc" : input.Sorting
            );

            var defaultPage = new PagedResultRequestDto
            {
                MaxResultCount = 5000,
                SkipCount = 0
            };

            return (
                await result
                    .PageBy(defaultPage)
                    .ToListAsync()
            ).Select(x => x.Id).ToList();
        }
#endif

        private async Task AddUserDeletePacketsForUag(int newUagId, int cardHolderId)
        {
            var newUagQuery = _mellalioMapRepository
                .GetAll()
                .Join
                (_mellalioRepository.GetAll()
                    , cagmap => new { Id = cagmap.MELLALIOId, cagmap.MapType, cagmap.PrimaryId }
                    , mellalio => new { mellalio.Id, MapType = MELLALIOMapType.Uags, PrimaryId = newUagId }
                    , (cagmap, mellalio) => mellalio.ControllerId
                );

            // Queues removal only for users that have a user number and sit on controllers outside
            // the new group.
            _userDeletePacket.AddRange(
                await GetUserPacketsForCardholder(cardHolderId)
                    .Where(user =>
                        user.UserNo != null &&
                        !newUagQuery.Contains(user.ControllerId)
                    ).ToListAsync());
        }

        public async Task<int> FindControllerUser(FindControllerUserInput input)
        {
            int cardHolderId = -1;

            IQueryable<int?> query;

            if (input.RawCardData.IsNullOrEmpty())
            {
                query = from userNumber in _userNumberRepository.GetAll()
                        join cred in _credentialRepository.GetAll() on userNumber.CredentialId equals cred.Id
                        where userNumber.ControllerId == input.ControllerId && userNumber.UserNo == input.UserNumber
                        select cred.CardHolderId;
            }
            else
            {
                query = _credentialRepository
                    .GetAll()
                    .Where(cred => cred.RawData == input.RawCardData)
                    .Select(cred => cred.CardHolderId);
            }

            // No match and a null CardHolderId both give -1. Several matches yield whichever row
            // comes first, since no order is given.
            cardHolderId = await query.FirstOrDefaultAsync() ?? -1;

            // The region permission check runs only when a cardholder was found.
            if (cardHolderId != -1)
            {
                var cardHolder = await _cardHolderRepository.GetAsync(cardHolderId);

                await CheckAllowedRegionPermission(cardHolder.RegionId);
            }

            return cardHolderId;
        }
    }
}
