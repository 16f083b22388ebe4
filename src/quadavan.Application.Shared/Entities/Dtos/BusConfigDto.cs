/*
 * Extends the shared bus configuration data with a name and with the ids of the controller, region
 * and site it belongs to.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class BusConfigDto : BusConfigData
    {
        public int ControllerId { get; set; }
        public int RegionId { get; set; }
        public int SiteId { get; set; }
        public string Name { get; set; }
    }
}
