using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace quadavan.Entities
{
    public enum RelayType
    {
        Off,
        On
    }

    /// <summary>
    /// One relay of a smart switch (DeviceId) and its state; the site's controller list counts the relays that are on.
    /// </summary>
    [Table("UmsDeviceRelay")]
    public class DeviceRelay : Entity
    {
        public int DeviceId { get; set; }

        [ForeignKey(nameof(DeviceId))]
        public Device Device { get; set; }

        public RelayType RelayType { get; set; }
    }
}
