/*
 * Extends the device row with asset and service data. The report variant adds string forms of the
 * two service dates.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class DeviceAssetDto : DeviceDto
    {
        [StringLength(100)]
        public string AssetType { get; set; }

        /// <summary>
        /// Both service dates are nullable, so a device with no service record leaves them null.
        /// </summary>
        public DateTime? LastServiced { get; set; }

        public DateTime? NextServiceDue { get; set; }

        /// <summary>
        /// Each text field must be 1 to 255 characters when it is given, and null is accepted.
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
