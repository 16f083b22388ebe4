/*
 * Each row links a card holder and a region through foreign keys. It also keeps the reporting
 * device's uid, the event code and its text, and the activity's time.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// Last known activity of a card holder (region occupancy, inactivity), with its event.
    /// </summary>
    [Table("UmsCardholderActivity")]
    public class CardholderActivity : Entity
    {
        public int CardholderId { get; set; }

        [ForeignKey(nameof(CardholderId))]
        public CardHolder Cardholder { get; set; }

        public ActivityType ActivityType { get; set; }

        public string DeviceUid { get; set; }

        public EventCode EventCode { get; set; }

        /// <summary>
        /// RegionId is non-nullable, so every activity row must name an existing region.
        /// </summary>
        public int RegionId { get; set; }

        [ForeignKey(nameof(RegionId))]
        public Region Region { get; set; }

        public DateTime TimeStamped { get; set; }

        public DateTime? WarningRaised { get; set; }

        public bool Expired { get; set; }

        public string EventDescription { get; set; }
    }
}
