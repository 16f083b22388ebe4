/*
 * Extends DeviceDto with asset and service data; AssetReportDto adds string forms of the two
 * service dates beside the DateTime? values it inherits.
 */
using Abp.Application.Services.Dto;
using System;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class DeviceAssetDto : DeviceDto
    {
        /// <summary>
        /// No minimum here, so unlike the fields below an empty string is accepted.
        /// </summary>
        [StringLength(100)]
        public string AssetType { get; set; }
        public DateTime? LastServiced { get; set; }
        public DateTime? NextServiceDue { get; set; }
        /// <summary>
        /// Null passes, an empty string fails MinimumLength, and 256 characters fail the maximum.
        /// </summary>
        [StringLength(255, MinimumLength = 1)]
        public string Manufacturer { get; set; }
        [StringLength(255, MinimumLength = 1)]
        public string ModelPartNumber { get; set; }
        [StringLength(255, MinimumLength = 1)]
        public string Description { get; set; }
        [StringLength(255, MinimumLength = 1)]
        public string InstalledBy { get; set; }
    }

    public class AssetReportDto : DeviceAssetDto
    {
        public string LastServicedDate { get; set; }
        public string NextServiceDueDate { get; set; }
    }
}
