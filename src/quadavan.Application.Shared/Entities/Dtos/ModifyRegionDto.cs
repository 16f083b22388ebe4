/*
 * Names a region by Id with an AddOrRemove flag, as in ModifyCredentialDto.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class ModifyRegionDto : EntityDto
    {
        public bool AddOrRemove { get; set; }
    }
}
