/*
 * Narrows GetAllWmsCommonsInput to the events of one device key.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class GetDeviceEventsInput: GetAllWmsCommonsInput 
    {
        public int DeviceId { get; set; }
       
    }
}
