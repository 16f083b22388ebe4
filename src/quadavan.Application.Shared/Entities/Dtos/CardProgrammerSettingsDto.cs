/*
 * Wraps programmer settings in an entity DTO with an integer id. Here set is an alias for the ABP
 * DTO namespace.
 */
using set = Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CardProgrammerSettingsDto : set.EntityDto<int>
    {
        public ProgrammerSettings ProgrammerSetting { get; set; }
    }
}
