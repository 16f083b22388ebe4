using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// An event as received from a panel, kept until the event worker of ServerId handles it.
    /// </summary>
    [Table("UmsRawEvent")]
    public class RawEvent : Entity, IHasCreationTime
    {
        public int ServerId { get; set; }

        public DateTime CreationTime { get; set; }

        public string EventInfo { get; set; }

        public RawEventPriority EventPriority { get; set; }
    }
}
