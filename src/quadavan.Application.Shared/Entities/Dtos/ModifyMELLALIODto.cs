/*
 * Entity id plus a single AddOrRemove flag.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class ModifyMELLALIODto : EntityDto
    {
        public bool AddOrRemove { get; set; }
    }
}
