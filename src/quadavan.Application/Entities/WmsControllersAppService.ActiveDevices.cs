/*
 * Chooses a query of devices based on the input's device type and passes it to
 * ProcessResponseAsync. The timezone type returns an empty paged result directly, and types
 * without a case pass an empty query on.
 */
using Abp.Application.Services.Dto;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsControllersAppService : WmsDevicesAppService, IWmsControllersAppService
    {
        public async Task<PagedResultDto<DeviceDto>> GetAllDevicesActiveAsync(ListCommonInput input)
        {
            // Returns before ProcessResponseAsync, so this type gets a bare PagedResultDto with
            // nothing set in its initializer.
            if (input.DeviceType == DeviceType.DEVICE_WMSDISP_TIMEZONE)
                return await Task.FromResult(new PagedResultDto<DeviceDto> { });

            // Starts empty, so types without a case, including DEVICE_PHONE_PLEXOR, still reach
            // ProcessResponseAsync with a query that yields no rows.
            IQueryable<DeviceDto> devicesActive = Enumerable.Empty<DeviceDto>().AsQueryable();

            switch (input.DeviceType)
            {
                case DeviceType.DEVICE_IDENTIFIER_VIASAT:
                    // Uses the unassigned-regions query as it stands, with no projection.
                    devicesActive = await GetAllRegionsUnassignedQuery(input);

                    break;
                case DeviceType.DEVICE_IDENTF_MAGCARD:
                    var magcardQueryList = await GetAllTimezonesUnassignedQuery(input);
                    // Copies only Name, Id, Address and Selected into each DeviceDto, so its other
                    // fields keep their defaults.
                    devicesActive =
                        magcardQueryList.
                       Select(x => new DeviceDto
                       {
                           Name = x.Name,
                           Id = x.Id,
                           Address = x.Address,
                           Selected = x.Selected,
                       }).AsQueryable();
                    break;

                case DeviceType.DEVICE_PHONE_PLEXOR:
                    break;
            }

            return await ProcessResponseAsync(input, devicesActive);
        }
    }
}
