/*
 * Declares area group operations on the shared controller-device contract. View and edit are
 * looked up by UmsDeviceLinkedInput address only, with no integer-id form.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.AlarmGroups.Dtos;
using quadavan.Entities.Dtos;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IAreaGroupsAppService : ICommonDeviceAppService, IDeleteDeviceAppService, IApplicationService
    {
        Task<AreaGroupForViewDto> GetAreaGroupForView(UmsDeviceLinkedInput input);

        Task<AreaGroupForEditDto> GetAreaGroupForEdit(UmsDeviceLinkedInput input);

        Task<int> CreateOrEdit(CreateOrEditAreaGroupDto input);

        /// <summary>
        /// Returns an int from a match-style input instead of taking a full DTO, unlike
        /// CreateOrEdit.
        /// </summary>
        Task<int> CheckAndCreateAreaGroup(GetMatchedAreaGroupInput input);
    }
}
