/*
 * Extends GetWmsDevicesInput with the event code used to look up devices.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetDevicesByEventInput : GetWmsDevicesInput
    {
        public EventCode EventCode { get; set; }
        
    }

}
