/*
 * Declares door group operations on the shared controller-device contract. Each door group can be
 * reached by integer id or by a GetDoorGroupInput address, for both view and edit.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.AlarmGroups.Dtos;
using quadavan.Entities.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IDoorGroupsAppService : ICommonDeviceAppService, IDeleteDeviceAppService, IApplicationService
    {
        Task<DoorGroupForViewDto> GetDoorGroupForView(int input);

        /// <summary>
        /// The address lookups take GetDoorGroupInput rather than the UmsDeviceLinkedInput used by
        /// alarm and area groups.
        /// </summary>
        Task<DoorGroupForViewDto> GetDoorGroupByAddressForView(GetDoorGroupInput input);

        Task<CreateOrEditDoorGroupDto> GetDoorGroupForEdit(EntityDto input);

        Task<CreateOrEditDoorGroupDto> GetDoorGroupByAddressForEdit(GetDoorGroupInput input);

        Task<int> CreateOrEdit(CreateOrEditDoorGroupDto input);

        /// <summary>
        /// This and FindIncludesDoorGroups share one input type and one result shape.
        /// </summary>
        Task<IList<UmsDeviceMatchedDto>> FindMatchedDoorGroups(GetMatchedDoorGroupInput input);
        Task<IList<UmsDeviceMatchedDto>> FindIncludesDoorGroups(GetMatchedDoorGroupInput input);
    }
}
