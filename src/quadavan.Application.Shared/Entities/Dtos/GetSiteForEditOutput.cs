/*
 * Returns a site's editable fields together with the devices assigned to it.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class GetSiteForEditOutput
    {
        public CreateOrEditSiteDto Site { get; set; }

        public IList<DeviceDto> AssignedDevices { get; set; }
    }
}
