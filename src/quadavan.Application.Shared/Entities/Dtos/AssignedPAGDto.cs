/*
 * Pairs a PAG's key from EntityDto with its display name.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class AssignedPAGDto : EntityDto
    {
        public string Name { get; set; }
    }

}
