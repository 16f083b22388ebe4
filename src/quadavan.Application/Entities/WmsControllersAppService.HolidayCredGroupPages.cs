/*
 * Serves paged lists of holidays and credential groups, split into assigned and unassigned, plus
 * the support limits for a device's model. Each list method builds a filtered query from the input
 * and hands it, with the same input, to ProcessResponseAsync, which returns the PagedResultDto.
 * Holidays are first converted to view DTOs, while credential-group queries pass straight through.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsControllersAppService : WmsDevicesAppService, IWmsControllersAppService
    {
        public async Task<PagedResultDto<HolidayForViewDto>> GetAllHolidaysAssignedAsync(ListCommonInput input)
        {
            var filteredEntities = await GetAllHolidaysAssignedQuery(input);

            // The converted holidays are wrapped with AsQueryable so they fit the same
            // ProcessResponseAsync call as the credential-group queries.
            var holidayForViewDto = await ConvertToHolidayViewForDto(filteredEntities);


            return await ProcessResponseAsync(input, holidayForViewDto.AsQueryable());
        }

        public async Task<PagedResultDto<HolidayForViewDto>> GetAllHolidaysUnassignedAsync(ListCommonInput input)
        {
            var filteredEntities = await GetAllHolidaysUnassignedQuery(input);

            var holidayForViewDto = await ConvertToHolidayViewForDto(filteredEntities);

            return await ProcessResponseAsync(input, holidayForViewDto.AsQueryable());

        }

        public async Task<PagedResultDto<CredGroupForViewDto>> GetAllCredGroupsAssignedAsync(ListCommonInput input)
        {
            var filteredEntities = await GetAllCredGroupsAssignedQuery(input);
            // No conversion step here, since the query is already typed as CredGroupForViewDto.
            return await ProcessResponseAsync(input, filteredEntities);
        }

        public async Task<PagedResultDto<CredGroupForViewDto>> GetAllCredGroupsUnassignedAsync(ListCommonInput input)
        {
            var filteredEntities = await GetAllCredGroupsUnassignedQuery(input);
            return await ProcessResponseAsync(input, filteredEntities);
        }

        public async Task<ModelSupportLimitsDto> GetDeviceModelDetails(int controllerId)
        {
            Device controller = await _deviceRepository.GetAsync(controllerId);
            // The device's stored model value is cast to int and then to PanelModel to look up the
            // limits for that model.
            return _serviceResourceManager.GetModelSupportLimitsInfo((PanelModel)(int)controller.Model.Value);
        }
    }
}
