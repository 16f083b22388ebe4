/*
 * View row for a MELLALIO entry: its name and controller, optional door, alarm and floor group
 * numbers each paired with a display name, a site name and a selection flag.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class ApiMELLALIOForViewDto : EntityDto
    {
        public string Name { get; set; }

        public int ControllerId { get; set; }
        public string ControllerName { get; set; }

        /// <summary>
        /// These group numbers are nullable, so a row can carry no group of a given kind.
        /// </summary>
        public int? DoorGroupNo { get; set; }
        public string DoorGroupName { get; set; }

        public int? AlarmGroupNo { get; set; }
        public string AlarmGroupName { get; set; }

        public int? FloorGroupNo { get; set; }
        public string FloorGroupName { get; set; }

        public string SiteName { get; set; }
        public bool Selected { get; set; }

        /// <summary>
        /// Stored as a 64-bit long, wider than the int ids around it.
        /// </summary>
        public long MELLALIOUniqueKey { get; set; }
    }
}
