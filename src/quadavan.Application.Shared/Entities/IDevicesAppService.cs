/*
 * Declares the main device contract: paged device and controller queries, sub-device lookup, view
 * and edit fetches, save and delete. It also covers command and controller configuration editing,
 * bulk import, numbering, and device info and holiday type updates.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.DeviceControls.Dtos;
using quadavan.Entities.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public interface IDevicesAppService : IApplicationService
    {
        Task<PagedResultDto<DeviceDto>> GetDevicesInfo(GetDevicesInput input);

        /// <summary>
        /// The extra flag is passed separately from the GetControllersInput, so callers choose per
        /// call whether identity filtering applies.
        /// </summary>
        Task<PagedResultDto<MatchedControllerDto>> GetControllersInfo(GetControllersInput input, bool includeFilterByIdentity);

        Task<IList<DeviceDto>> GetSubDevicesInfo(StatusControlRequestDto input);

        Task<GetDeviceForViewDto> GetDeviceForView(int id);

        Task<CreateOrEditDeviceDtoOutput> GetDeviceForEdit(EntityDto input);

        Task<DeviceResultDto> CreateOrEdit(CreateOrEditDeviceDto input);

        Task Delete(EntityDto input);

        Task CreateOrEditDeviceCommands(CreateOrEditCommandsDto input);

        /// <summary>
        /// Reports the import outcome as a bool rather than throwing a result object back.
        /// </summary>
        Task<bool> ImportDevices(ImportDevicesMsg importDevicesDto);
        Task<CreateOrEditDeviceDtoOutput> GetControllerConfigForEdit(GetConfigForEditInput input);
        Task CreateOrEditControllerConfig(CreateOrEditControllerConfigDto input);
        /// <summary>
        /// Numbering depends on both the controller and the DeviceType, unlike the per-controller
        /// GetNextAvailableNumber of the shared device contract.
        /// </summary>
        Task<int> GetNextAvailableDeviceNumber(int controllerId, DeviceType deviceType);
        Task ModifyDeviceInfo(ModifyDeviceInfoDto updateDeviceInfoDto);
        Task UpdateHolidayTypes(UpdateHolidayTypesDto updateHolidayTypesDto);
    }
}
