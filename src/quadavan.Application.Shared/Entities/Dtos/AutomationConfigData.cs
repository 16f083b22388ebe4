/*
 * Holds a single free-text note for automation configuration.
 */
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class AutomationConfigData
    {
        public string Note { get; set; }
    }
}
