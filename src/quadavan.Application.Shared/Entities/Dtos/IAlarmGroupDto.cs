/*
 * Declares what an alarm group DTO carries: an optional assigned area, a timezone, an alternate
 * alarm group and two unsigned values.
 */
using quadavan.ServiceCore.Shared;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public interface IAlarmGroupDto
    {
        /// <summary>
        /// Nullable, so an alarm group can have no assigned area.
        /// </summary>
        public int? AssignedAreaNo { get; set; }

        public int TimezoneNo { get; set; }

        public int AlternateAlarmGroupNo { get; set; }

        /// <summary>
        /// Options and Menus are uint, so each holds 0 to 4294967295 and can never be negative.
        /// </summary>
        public uint Options { get; set; }

        public uint Menus { get; set; }

        public bool AreaGroupUsed { get; set; }
    }
}
