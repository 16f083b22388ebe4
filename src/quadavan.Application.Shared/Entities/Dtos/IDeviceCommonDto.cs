/*
 * Fields shared by device DTOs, where validation requires a name and caps its length at
 * DeviceConsts.MaxNameLength.
 */
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public interface IDeviceCommonDto
    {
        [Required]
        [StringLength(DeviceConsts.MaxNameLength)]
        public string Name { get; set; }

        /// <summary>
        /// Nullable, so a device DTO can carry no controller.
        /// </summary>
        public int? ControllerId { get; set; }

        [StringLength(DeviceConsts.MaxAddressLength)]
        public int? Address { get; set; }

        [EnumRouteConstraint(typeof(DeviceType))]
        public DeviceType DeviceType { get; set; }
    }
}
