/*
 * Contract for a DTO tying a named group to one panel, with optional door, alarm and floor group
 * numbers.
 */
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public interface IPAGDto
    {
        public string Name { get; set; }

        public int PanelId{ get; set; }

        public int? DoorGroupNo { get; set; }

        public int? AlarmGroupNo { get; set; }

        public int? FloorGroupNo { get; set; }
    }
}
