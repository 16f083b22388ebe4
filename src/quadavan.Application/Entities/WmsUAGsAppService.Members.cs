using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Linq.Extensions;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// The UAG members the service calls that no piece has: creating a UAG, applying the operator's
    /// access group choice to it, and the card holder lists of a UAG (a card holder belongs to a UAG
    /// through CardHolder.UAGId with UAGLinked set).
    /// </summary>
    public partial class WmsUAGsAppService
    {
        /// <summary>
        /// Stores a new UAG with the access groups it is given (AssignedCAGs, and those of the UAG
        /// named by CopyEntityId) as UAG maps, and returns its id.
        /// </summary>
        protected virtual async Task<int> Create(CreateOrEditUAGDto input)
        {
            var uag = ObjectMapper.Map<UnifiedAccessGroup>(input);
            uag.TenantId = AbpSession.TenantId;
            var uagId = await _uagRepository.InsertAndGetIdAsync(uag);

            var cagIds = (input.AssignedCAGs ?? new List<Abp.Application.Services.Dto.EntityDto>()).Select(x => x.Id).ToList();
            if (input.CopyEntityId > 0)
            {
                cagIds.AddRange(await _mellalioMapRepository.GetAll()
                    .Where(x => x.MapType == MELLALIOMapType.UAG && x.PrimaryId == input.CopyEntityId)
                    .Select(x => x.MELLALIOId)
                    .ToListAsync());
            }

            foreach (var cagId in cagIds.Distinct())
            {
                await _mellalioMapRepository.InsertAsync(new MELLALIOMap
                {
                    TenantId = AbpSession.TenantId,
                    MapType = MELLALIOMapType.UAG,
                    PrimaryId = uagId,
                    MELLALIOId = cagId
                });
            }

            await RaiseDbActionEventAsync(DeviceType.UAG, DbActionType.Added, uagId, uag.Name);
            return uagId;
        }

        /// <summary>
        /// Makes the operator's ticked access groups (ids 0 = all, the others then left out) the
        /// AccessgroupSelected rows that ProcessAssignedCAGsBackgound applies to the UAG once this
        /// request has been saved.
        /// </summary>
        private async Task UpdateAssignedCAGs(int uagId)
        {
            _uagId = uagId;
            _userId = (int)GetCurrentUser().Id;
            _tenantId = AbpSession.TenantId;

            var selected = await _listAppService.GetSelectedList();
            var cagIds = selected.Contains(0)
                ? await _mellalioRepository.GetAll().Where(x => !selected.Contains(x.Id)).Select(x => x.Id).ToListAsync()
                : selected;

            await _customMapRepository.DeleteAsync(x => x.MapType == CustomMapType.AccessgroupSelected && x.PrimaryId == _userId);
            foreach (var cagId in cagIds.Distinct())
            {
                await _customMapRepository.InsertAsync(new CustomMap
                {
                    TenantId = _tenantId,
                    MapType = CustomMapType.AccessgroupSelected,
                    PrimaryId = _userId,
                    ItemId = cagId
                });
            }

            _unitOfWorkManager.Current.Completed += async (sender, args) =>
            {
                await Task.Factory.StartNew(ProcessAssignedCAGsBackgound);
            };
        }

        /// <summary>The card holders linked to the UAG input.Id, in the operator's regions.</summary>
        private Task<IQueryable<CardHolderForViewDto>> GetAllCardholdersAssignedQuery(ListCommonInput input)
        {
            return GetUagCardholdersQuery(input, true);
        }

        /// <summary>The card holders of the operator's regions not linked to the UAG input.Id.</summary>
        private Task<IQueryable<CardHolderForViewDto>> GetAllCardholdersUnassignedQuery(ListCommonInput input)
        {
            return GetUagCardholdersQuery(input, false);
        }

        private async Task<IQueryable<CardHolderForViewDto>> GetUagCardholdersQuery(ListCommonInput input, bool assigned)
        {
            var regionIds = await GetRegionIdsFilterAsync();
            var uagId = input.Id;

            return _cardHolderRepository.GetAll()
                .Where(x => (x.UAGLinked == true && x.UAGId == uagId) == assigned)
                .WhereIf(regionIds != null, x => x.RegionId == null || regionIds.Contains(x.RegionId.Value))
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x => x.FirstName.Contains(input.Filter)
                    || x.LastName.Contains(input.Filter) || x.EmployeeId.Contains(input.Filter) || x.Email.Contains(input.Filter))
                .Select(x => new CardHolderForViewDto
                {
                    Id = x.Id,
                    FirstName = x.FirstName,
                    LastName = x.LastName,
                    Email = x.Email,
                    EmployeeId = x.EmployeeId,
                    DepartmentId = x.DepartmentId ?? 0,
                    PersonType = x.PersonType,
                    UAGId = x.UAGId,
                    RegionId = x.RegionId,
                    Remarks = x.Remarks,
                    InactivityExempted = x.InactivityExempted
                });
        }
    }
}
