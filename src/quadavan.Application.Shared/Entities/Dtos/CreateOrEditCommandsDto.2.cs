/*
 * Carries a list of ControlCommand values for one integer Id; [Required] rejects a null list but
 * accepts an empty one.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditCommandsDto : EntityDto<int>
    {
        [Required]
        public IList<ControlCommand> ControlCommands { get; set; }
    }
}
