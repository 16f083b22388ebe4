using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace quadavan.Entities
{
    /// <summary>
    /// One valve output of an irrigation board (DeviceId) and its state; the site's controller list counts the valves that are on.
    /// </summary>
    [Table("UmsIrrigationValveMap")]
    public class IrrigationValveMap : Entity
    {
        public int DeviceId { get; set; }

        [ForeignKey(nameof(DeviceId))]
        public Device Device { get; set; }

        public RelayType OutputType { get; set; }
    }
}
