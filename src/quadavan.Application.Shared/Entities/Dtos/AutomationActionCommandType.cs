using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Members take values 0 to 3 by position, so reordering renumbers them.
    /// </summary>
    public enum AutomationActionCommandType
    {
        Device,
        Region, 
        ReportTemplate,
        Favourite,
        // Other names of the members above, and the action kinds the automation actions name (values chosen here).
        All = Device,
        Cron = Region,
        Report = ReportTemplate,
        Mail = 4,
        Webhook = 5
    }
}
