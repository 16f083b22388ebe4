/*
 * Carries one controller's device-link edit: the wanted device ids, the database action, an
 * optional start address and an audit-log region.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class ControllerDevicesForEditDto
    {
        public int ControllerId { get; set; }

        public DbActionType DbActionType {  get; set; }
        public List<int> Devices { get; set; }

        public int? Address { get; set; }

        public int? RegionIdInAuditLog { get; set; }
    }
}
