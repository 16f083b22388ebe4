/*
 * Contract for a relay DTO: an event number, an optional timezone and two true-or-false behaviour
 * settings.
 */
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public interface IRelayDto
    {
        public int EventNo { get; set; }

        public int? TimezoneNo { get; set; }

        public bool InactiveDuringTimezone { get; set; }

        public bool Inverted { get; set; }
    }
}
