/*
 * Sends a list of control commands under one entity id. Validation rejects a request whose list is
 * null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditCommandsDto : EntityDto<int>
    {
        [Required]
        public IList<ControlCommand> ControlCommands { get; set; }
    }
}
