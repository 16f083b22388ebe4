/*
 * Declares the region contract: paged listing with selection-based bulk delete, and control, view
 * and edit queries. It also covers save, delete, per-user region permissions, device and
 * cardholder region assignment, and region list initialisation. Several assignment operations come
 * in two forms, a direct call and a background call that carries the acting user id explicitly.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IWmsRegionsAppService : IApplicationService
    {
        Task<PagedResultDto<RegionDto>> GetAll(GetAllWmsCommonsInput input);

        Task<int> SelectAll(GetAllWmsCommonsInput input);

        /// <summary>
        /// Takes no arguments, so the regions removed are not named by the caller.
        /// </summary>
        Task DeleteSelectedItems();

        Task<PagedResultDto<RegionControlDto>> GetRegionsForControl(GetAllRegionsInput input);

        Task<GetRegionForEditDto> GetRegionForEdit(EntityDto input);

        Task<GetRegionForViewDto> GetRegionForView(EntityDto input);

        /// <summary>
        /// Returns an int, while Delete reports through ApiResponse.
        /// </summary>
        Task<int> CreateOrEdit(CreateOrEditRegionDto input);

        Task<ApiResponse> Delete(EntityDto input);

        Task SetUserRegionsPermission(UserPermissionDto userPermissionDto);
        /// <summary>
        /// Permissions are read per user id as a long, while the background methods take the user
        /// id as an int.
        /// </summary>
        Task<UserPermissionDto> GetUserRegionsPermission(long userId);

        Task<IList<RegionDto>> GetDeviceRegions(EntityDto entityDto);
        Task<IList<RegionDto>> GetCardHolderRegions(EntityDto entityDto);

        Task UpdateDeviceRegions(AssignRegionsDto input);
        /// <summary>
        /// This and the matching remove return a nullable int, so a call can complete without
        /// producing a value.
        /// </summary>
        Task<int?> AddCardholderAssignedRegions(AssignRegionsDto input);
        Task<int?> RemoveCardholderAssignedRegions(AssignRegionsDto input);

        /// <summary>
        /// The background variants take the acting user id as an explicit argument; the direct
        /// forms take only the DTO.
        /// </summary>
        Task AddCardholderAssignedRegionsBackground(AssignRegionsDto input, int userId);
        Task RemoveCardholderAssignedRegionsBackground(AssignRegionsDto input, int userId);
        Task<GetRegionForViewDto> GetSubRegionsForView(GetSubRegionsInput input);
        Task<RegionAssignedDeviceCountDto> GetRegionAssignedDeviceCount(EntityDto input);

        Task UpdateRegionAssigneds(UpdateDeviceAssignedsDto input);
        Task InitialiseRegionList(InitListDto initListDto);
        Task UpdateAssignedRegions(int regionId);
        Task InitialiseDeviceList(InitListDto initListDto);
        Task UpdateAssignedDevices(int regionId);
        Task AssignSelectedRegionsToDeviceBackground(AssignRegionsDto assignRegionsDto, int userId);

        Task UnassignSelectedRegionsToDeviceBackground(AssignRegionsDto assignRegionsDto, int userId);
        Task<RegionDto> GetDefaultRegion();
        /// <summary>
        /// Takes a list of region ids and yields one int region id.
        /// </summary>
        Task<int> GetInternalGeneratedRegionAsync(IList<int> regionIds);
        /// <summary>
        /// The user id is nullable, and a list of region ids is returned.
        /// </summary>
        Task<List<int>> GetRegionIdsByOperatorAsync(long? userId);
        /// <summary>
        /// Both input and result are nullable, so a null region id is an accepted input.
        /// </summary>
        Task<int?> GetSingleRegionAsync(int? regionId);
        Task<List<int>> GetRegionIds(int? regionId);
    }
}
