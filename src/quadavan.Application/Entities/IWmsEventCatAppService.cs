/*
 * Declares the application service for event categories. It lists events (default, per device, per
 * operator and per region) and edits device event selections one at a time or in bulk. It also
 * copies an event category to many devices and finds the devices and device types tied to an
 * event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public interface IWmsEventCatAppService
    {
        /// <summary>
        /// Returns an IQueryable rather than a page, so the caller can add filters or paging before
        /// the query runs.
        /// </summary>
        Task<IQueryable<AutomationEventDto>> GetAllEventsQueryAsync(GetAllWmsCommonsInput input);
        Task<PagedResultDto<AutomationEventDto>> GetAllDefaultEvents(GetAllWmsCommonsInput input);
        Task<PagedResultDto<EventCatDto>> GetDeviceEvents(GetDeviceEventsInput input);

        Task<PagedResultDto<EventCatDto>> GetOperatorEvents(GetOperatorEventsInput input);

        Task<PagedResultDto<EventCatDto>> GetRegionEvents(GetRegionEventsInput input);

        Task<int> SelectAll(GetDeviceEventsInput input);

        /// <summary>
        /// Returns the selected event categories as a single string.
        /// </summary>
        Task<string> GetSelectedEventCatsForEdit(GetDeviceEventsInput input);

        Task CreateOrUpdateFromSelectedEventCats(EditDeviceEventsInput input);

        /// <summary>
        /// Takes the edit input together with an explicit event category id and returns an int.
        /// </summary>
        Task<int> CreateOrUpdateEventCat(EditDeviceEventsInput input, int eventCatId);

        Task<EventCatDto> GetDeviceEventForEdit(GetDeviceEventForEditInput input);

        /// <summary>
        /// Applies one event category id to the devices matched by a GetWmsDevicesInput filter,
        /// returning an int.
        /// </summary>
        Task<int> BulkCopyEventCat(GetWmsDevicesInput input, int eventCatId);
        Task<PagedResultDto<DeviceDto>> GetDevicesByEvent(GetDevicesByEventInput input);
        /// <summary>
        /// Uses the same input as GetDevicesByEvent but returns only a list of DeviceType values.
        /// </summary>
        Task<List<DeviceType>> GetDeviceTypesByEvent(GetDevicesByEventInput input);
    }
}
