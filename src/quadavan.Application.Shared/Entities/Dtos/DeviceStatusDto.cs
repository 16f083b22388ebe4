/*
 * Shapes device status data for two audiences: the plain types carry colors and alarm details,
 * while the Api types drop StatusColor, AlarmPriorityColor and AlarmId. DeviceStatusesDto groups a
 * device's statuses under its UID, name and optional model.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class DeviceStatusDto : EntityDto
    {
        public string StatusUid { get; set; }
        /// <summary>
        /// This is a plain int here, not the EventCode enum that other DTOs use.
        /// </summary>
        public int EventCode { get; set; }
        public string StatusText { get; set; }
    }

    public class StatusDto
    {
        public int EventCode { get; set; }
        public int StatusColor { get; set; }
        public string StatusText { get; set; }
    }
    public class ApiStatusDto
    {
        public int EventCode { get; set; }
        public string StatusText { get; set; }
    }
    public class DeviceStatusesDto
    {
        public string DeviceUid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A nullable short, so a device may report no model.
        /// </summary>
        public short? Model { get; set; }
        public int AlarmPriorityColor { get; set; }
        public int AlarmId { get; set; }
        public IList<StatusDto> Statuses { get; set; }
    }
    public class ApiDeviceStatusesDto
    {
        public string DeviceUid { get; set; }
        public string Name { get; set; }
        public short? Model { get; set; }
        public IList<ApiStatusDto> Statuses { get; set; }
    }

}
