/*
 * Wraps one ProgrammerSettings value with a non-nullable integer Id from EntityDto<int>.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CardProgrammerSettingsDto : EntityDto<int>
    {
        public ProgrammerSettings ProgrammerSetting { get; set; }
    }
}
