/*
 * Contract for a DTO tying a named group to one controller, with optional door, alarm and floor
 * group numbers and an optional region.
 */
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public interface ICAGDto
    {
        public string Name { get; set; }

        public int ControllerId { get; set; }

        public int? DoorGroupNo { get; set; }

        public int? AlarmGroupNo { get; set; }

        public int? FloorGroupNo { get; set; }

        public int? RegionId { get; set; }
    }
}
