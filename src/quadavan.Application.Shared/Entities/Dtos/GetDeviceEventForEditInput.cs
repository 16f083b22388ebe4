/*
 * Picks one device's event by device key and event code.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetDeviceEventForEditInput 
    {
        public int DeviceId { get; set; }
        public EventCode EventCode { get; set; }

    }
}
