/*
 * Device queries: a paged list filtered by text, by a device type that always holds a value, and
 * by an optional controller; and a lookup by type, controller and optional address.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetCommonDevicesInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public DeviceType DeviceTypeFilter { get; set; }
        public int? ControllerId { get; set; }
    }

    public class GetDeviceByAddressInput
    {
        public DeviceType DeviceType { get; set; }
        public int ControllerId { get; set; }
        public int? Address { get; set; }
    }
}
