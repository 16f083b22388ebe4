/*
 * Adds controller, region and site ids and a name to the shared BusConfigData, so one object
 * carries both the settings and where they belong.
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
