/*
 * Input for enrolling a controller: an encryption key, optional site, region and controller ids, a
 * credential type, an enabled flag and a serial number. Two more types hold, for each panel model,
 * the maximum count of each device type, with a wrapper that lists the models.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class EnrolControllerDto
    {
        /// <summary>
        /// Enabled starts as true, so it stays true unless a caller or binder sets it to false.
        /// </summary>
        public EnrolControllerDto()
        {
            Enabled = true;
        }

        public string EncryptionKey { get; set; }

        public int? SiteId { get; set; }

        public int? RegionId { get; set; }

        public int? ControllerId { get; set; }

        /// <summary>
        /// This is a plain int, so it is 0 when it is not sent.
        /// </summary>
        public int CredentialTypeId { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// Serial number of the controller to enrol; ActivatePendingControllers refuses one that an
        /// enrolled controller already has.
        /// </summary>
        public string SerialNumber { get; set; }
    }

    public class ModelSupportLimitsDto
    {
        public PanelModel PanelModel { get; set; }
        /// <summary>
        /// Maps each device type to its maximum for this model. A type with no entry has no limit
        /// stored here.
        /// </summary>
        public Dictionary<DeviceType, int> Max { get; set; }
    }

    public class ModelSupportLimitsJson
    {
        public IList<ModelSupportLimitsDto> ModelList { get; set; }
    }
}
