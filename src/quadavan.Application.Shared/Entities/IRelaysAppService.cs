/*
 * Declares relay operations on the shared controller-device contract. Each relay can be reached by
 * integer id or by a UmsDeviceLinkedInput address, for both view and edit.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.Dtos;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IRelaysAppService : ICommonDeviceAppService, IDeleteDeviceAppService, IApplicationService
    {
        Task<RelayForViewDto> GetRelayForView(int input);

        Task<RelayForViewDto> GetRelayByAddressForView(UmsDeviceLinkedInput input);

        Task<CreateOrEditRelayDto> GetRelayForEdit(EntityDto input);

        Task<CreateOrEditRelayDto> GetRelayByAddressForEdit(UmsDeviceLinkedInput input);

        /// <summary>
        /// Returns a bare Task, unlike the alarm, area and door group saves that return an int.
        /// </summary>
        Task CreateOrEdit(CreateOrEditRelayDto input);

    }
}
