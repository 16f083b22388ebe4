/*
 * Lists two alarm sound choices, numbered in declared order: Beep is 0 and Siren is 1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace quadavan.Entities.Dtos
{
    public enum AlarmSound
    {
        Beep,
        Siren
    }
}
