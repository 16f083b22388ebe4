using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// A credential as programmed in one controller (the services' access reports, ReportService):
    /// the card, PIN or phone credential, the cardholder or credential group it belongs to, its
    /// validity window and whether it must be on that controller.
    /// </summary>
    [Table("UmsControllerCredential")]
    public class ControllerCredential : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int ControllerId { get; set; }

        public int? CardHolderId { get; set; }

        public int? CredentialGroupId { get; set; }

        public ControllerCredentialType CredentialType { get; set; }

        /// <summary>
        /// True when the card is disabled.
        /// </summary>
        public bool CardStatus { get; set; }

        public ControllerCardStatus ControllerCardStatus { get; set; }

        public DateTime EnableFromDateTime { get; set; }

        public DateTime? EnableToDateTime { get; set; }

        public ulong? CardNo { get; set; }

        public string ExtraInfo { get; set; }

        public int Technology { get; set; }

        public string ReussiId { get; set; }
    }

    /// <summary>
    /// An access group (MELLALIO) assignment on a controller: PrimaryId is the cardholder or UAG
    /// (by MapType), SecondaryId the ControllerAccessGroup.
    /// </summary>
    [Table("UmsControllerAccessGroupMapping")]
    public class ControllerAccessGroupMapping : Entity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public MELLALIOMapType MapType { get; set; }

        public int PrimaryId { get; set; }

        public int SecondaryId { get; set; }

        public int ControllerId { get; set; }
    }

    /// <summary>
    /// A controller credential (CId) programmed on a controller through its credential group.
    /// </summary>
    [Table("UmsControllerCardMellalioGroupMap")]
    public class ControllerCardMellalioGroupMap : Entity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int CId { get; set; }

        public int ControllerId { get; set; }
    }

    /// <summary>
    /// One cardholder present in a region (or a region with nobody in it), as the region occupancy
    /// report lists it; LastUpdated is when the row last changed.
    /// </summary>
    [Table("UmsRegionOccupancy")]
    public class RegionOccupancy : Entity, IMayHaveTenant
    {
        public int? TenantId { get; set; }
        public int RegionId { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public int CardholdersInRegion { get; set; }
        public int? CardholderId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CardholderEmployeeId { get; set; }
        public string Department { get; set; }
        public DateTime? DateTimeEntered { get; set; }
        public string DoorName { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
