/*
 * One action of an automation: the target device UID, the control command to run, and extra
 * parameters.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class AutomationActionDto : EntityDto
    {
        [Required]
        public int AutomationId { get; set; }
        public string DeviceUid { get; set; }
        public ControlCommand ControlCommand { get; set; }

        /// <summary>
        /// This list is null unless it is set.
        /// </summary>
        public IList<ActionParameter> ExtraParameters { get; set; }
    }
}
