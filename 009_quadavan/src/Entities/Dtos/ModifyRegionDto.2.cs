using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class ModifyRegionDto : EntityDto
    {
        public bool AddOrRemove { get; set; }
    }
}
