/*
 * Declares floor group operations on the shared controller-device contract. Each floor group can
 * be reached by integer id or by a GetFloorGroupInput address, for both view and edit.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.AlarmGroups.Dtos;
using quadavan.Entities.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IFloorGroupsAppService : ICommonDeviceAppService, IDeleteDeviceAppService, IApplicationService
    {
        Task<FloorGroupForViewDto> GetFloorGroupForView(int input);

        /// <summary>
        /// The address lookups take GetFloorGroupInput, not the UmsDeviceLinkedInput used by alarm
        /// groups.
        /// </summary>
        Task<FloorGroupForViewDto> GetFloorGroupByAddressForView(GetFloorGroupInput input);

        Task<CreateOrEditFloorGroupDto> GetFloorGroupForEdit(EntityDto input);

        Task<CreateOrEditFloorGroupDto> GetFloorGroupByAddressForEdit(GetFloorGroupInput input);

        Task<int> CreateOrEdit(CreateOrEditFloorGroupDto input);

        /// <summary>
        /// This and FindIncludesFloorGroups share one input type and one result shape.
        /// </summary>
        Task<IList<UmsDeviceMatchedDto>> FindMatchedFloorGroups(GetMatchedFloorGroupInput input);
        Task<IList<UmsDeviceMatchedDto>> FindIncludesFloorGroups(GetMatchedFloorGroupInput input);
    }
}
