using quadavan;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig;

/// <summary>
/// Id and Model always hold a value. Tenant, region, site and version are nullable and stay null
/// until set.
/// </summary>
internal class ControllerData
{
    public int Id { get; set; }
    public PanelModel Model { get; set; }

    public int? TenantId { get; set; }

    /// <summary>
    ///     Keeps a record of reqiuested Region
    /// </summary>
    public int? RegionId { get; set; }

    /// <summary>
    ///     Keeps a record of reqiuested Site
    /// </summary>
    public int? SiteId { get; set; }

    /// <summary>
    ///     Keeps the very first allowedRegionId and does not change
    ///     This is used to make sure that the Controller is moved allowed Regions
    /// </summary>
    public int? FirstAllowedRegionId { get; set; }

    public int? VersionNumber { get; set; }
}
