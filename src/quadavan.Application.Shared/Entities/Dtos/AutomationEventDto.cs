/*
 * Describes one selectable event row: a device type and an event code, with its text and a
 * selection flag.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class AutomationEventDto : EntityDto
    {
        public DeviceType DeviceType { get; set; }
        public EventCode EventCode { get; set; }
        public bool Selected { get; set; }
        public string EventText { get; set; }
    }
}
