/*
 * Contract for a UAG DTO: name, description and an optional region.
 */
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public interface IUAGDto
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public int? RegionId { get; set; }
    }
}
