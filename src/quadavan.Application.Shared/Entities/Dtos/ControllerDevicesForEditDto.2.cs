/*
 * Carries a controller id and a list of device ids, plus a nullable region id for the audit log.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class ControllerDevicesForEditDto
    {
        public int ControllerId { get; set; }

        public IList<int> Devices { get; set; }

        public int? RegionIdInAuditLog { get; set; }
    }
}
