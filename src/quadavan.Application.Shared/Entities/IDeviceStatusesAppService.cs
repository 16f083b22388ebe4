/*
 * Declares device status queries and status-change registration. It also declares status filter
 * lookups, one filtered by request and one returning all filters grouped by type.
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
    public interface IDeviceStatusesAppService : IApplicationService
    {
        Task<IList<DeviceStatusesDto>> GetDeviceStatus(StatusInfoRequestDto input);
        /// <summary>
        /// Looks up one device by a string uid, whereas the other query takes a request DTO and
        /// returns a list.
        /// </summary>
        Task<DeviceStatusesDto> GetDeviceStatusByUid(string uid);
        /// <summary>
        /// Returns no data; only completion of the registration is awaited.
        /// </summary>
        Task RegisterDevicesForStatusChanged(StatusInfoRegisterDto input);
        Task<IList<StatusFiltersInfo>> GetStatusFilters(StatusFiltersRequestDto input);
        Task<IList<TypeStatusFiltersInfo>> GetAllStatusFilters();
    }
}
