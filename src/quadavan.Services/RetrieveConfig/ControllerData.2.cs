/*
 * Carries one controller's identity and placement as plain properties: an integer id, a panel
 * model, and nullable tenant, region, site, first-allowed-region and version numbers.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;


namespace quadavan.Services.RetrieveConfig
{
    class ControllerData
    {
        public int Id { get; set; }
        public PanelModel Model { get; set; }
        public int? TenantId { get; set; }
        public int? RegionId { get; set; }
        public int? SiteId { get; set; }
        public int? FirstAllowedRegionId { get; set; }
        public int? VersionNumber { get; set; }
    }
}
