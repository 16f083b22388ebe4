/*
 * Extends GetWmsDevicesInput with a ControlCommand value for the query.
 */
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetDevicesByCommandInput : GetWmsDevicesInput
    {
        public ControlCommand ControlCommand { get; set; }
    }
}
