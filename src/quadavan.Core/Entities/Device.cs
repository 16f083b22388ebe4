using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// Every configured item (controller, door, reader, timezone, holiday, licence, automation,
    /// favourite, ...) is a row of UmsDevice, told apart by Type.
    /// </summary>
    [Table("UmsDevice")]
    public partial class Device : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        public int? ParentId { get; set; }

        [ForeignKey(nameof(ParentId))]
        public Device Parent { get; set; }

        public DeviceType Type { get; set; }

        public int? Model { get; set; }

        public string Identity { get; set; }

        [StringLength(100)]
        public string DeviceUid { get; set; }

        public int? Address { get; set; }

        public string Name { get; set; }

        public int? RegionId { get; set; }

        [ForeignKey(nameof(RegionId))]
        public Region Region { get; set; }

        public int? SiteId { get; set; }

        [ForeignKey(nameof(SiteId))]
        public Site Site { get; set; }

        public bool? Enabled { get; set; }

        public string Description { get; set; }

        [StringLength(100)]
        public string AssetType { get; set; }

        public DateTime? LastServiced { get; set; }

        public DateTime? NextServiceDue { get; set; }

        [StringLength(255)]
        public string Manufacturer { get; set; }

        [StringLength(255)]
        public string ModelPartNumber { get; set; }

        [StringLength(255)]
        public string InstalledBy { get; set; }

        public string SerialNumber { get; set; }

        public int? Camera1 { get; set; }

        public int? Camera2 { get; set; }

        /// <summary>
        /// Network address and port of a controller that the comms service connects to (WmsDevicesAppService lists
        /// them with the device statuses); without a port the enrolment config's NetworkPort is used.
        /// </summary>
        public string IPAddress { get; set; }

        public int? PortNumber { get; set; }

        /// <summary>
        /// Last status of the device as a video-system listing shows it (event code, status, uid of the status row).
        /// </summary>
        public int? EventCode { get; set; }

        public int? Status { get; set; }

        public string StatusUid { get; set; }

        /// <summary>
        /// Listing columns of WmsDevicesAppService.GetDevicesQuery: zone, action state, pending changes,
        /// owning MDM and source device.
        /// </summary>
        public int? Zone { get; set; }

        public int? ActionState { get; set; }

        public bool? PendingChanges { get; set; }

        public int? MDM { get; set; }

        public int? SourceId { get; set; }

        /// <summary>
        /// Access group of a device that privilege templates name (SendUserConfig.GetAccessGroups):
        /// its group number and the MELLALIO bits (panel access group) a user holding it gets.
        /// </summary>
        public int? GroupNo { get; set; }

        public long? MellalioBit { get; set; }

        /// <summary>
        /// Device group, interlock group and IO linkage group of the device, that the controller lists of
        /// holidays and time zones filter by (quadavanHolidaysTimezonesCommonList).
        /// </summary>
        public int BelongsToGroup { get; set; }

        public int InterlockGroup { get; set; }

        public int IoLinkGroup { get; set; }

        /// <summary>
        /// Whether the device is an ingress or egress point of a region; the region device lists offer only
        /// devices without one.
        /// </summary>
        public int? IngressEgressDirectionId { get; set; }

        /// <summary>
        /// Whether the device editor offers adding child devices under this one.
        /// </summary>
        public bool AddChildSupported { get; set; }

        public ICollection<DeviceConfig> DeviceConfigs { get; set; }

        public ICollection<DeviceRelay> DeviceRelays { get; set; }

        public ICollection<IrrigationValveMap> IrrigationValveMaps { get; set; }

        /// <summary>
        /// A shallow copy, used by the audit helpers to keep the values before an edit.
        /// </summary>
        public Device Copy()
        {
            return (Device)MemberwiseClone();
        }
    }
}
