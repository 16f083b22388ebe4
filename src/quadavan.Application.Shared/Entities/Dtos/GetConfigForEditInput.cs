/*
 * Asks for the configuration of entity Id, read as the given device type.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetConfigForEditInput : EntityDto<int>
    {
        public DeviceType DeviceType { get; set; }
    }
}
