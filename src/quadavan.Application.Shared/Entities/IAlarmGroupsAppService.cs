/*
 * Declares alarm group operations on top of the shared controller-device contract. Every alarm
 * group can be reached either by integer id or by a UmsDeviceLinkedInput address, for both view
 * and edit. Listing IDeleteDeviceAppService again alongside ICommonDeviceAppService, which already
 * extends it, adds no second Delete member.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Entities.AlarmGroups.Dtos;
using quadavan.Entities.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quadavan.Entities
{
    public interface IAlarmGroupsAppService : ICommonDeviceAppService, IDeleteDeviceAppService, IApplicationService
    {
        Task<AlarmGroupForViewDto> GetAlarmGroupForView(int input);

        Task<AlarmGroupForViewDto> GetAlarmGroupByAddressForView(UmsDeviceLinkedInput input);

        Task<CreateOrEditAlarmGroupDto> GetAlarmGroupForEdit(EntityDto input);

        Task<CreateOrEditAlarmGroupDto> GetAlarmGroupByAddressForEdit(UmsDeviceLinkedInput input);

        /// <summary>
        /// Returns an int, unlike the Task-only save in the relay contract.
        /// </summary>
        Task<int> CreateOrEdit(CreateOrEditAlarmGroupDto input);

        Task<IList<UmsDeviceMatchedDto>> FindMatchedAlarmGroups(GetMatchedAlarmGroupInput input);

        Task<IList<UmsDeviceMatchedDto>> FindIncludesAlarmGroups(GetMatchedAlarmGroupInput input);

        /// <summary>
        /// Takes only a controller id; the group contents are not supplied by the caller.
        /// </summary>
        Task CreateDefaultAlarmGroups(int controllerId);
    }
}
