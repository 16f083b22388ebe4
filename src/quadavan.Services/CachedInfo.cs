/*
 * Holds identifying values as settable properties with no logic; each numeric property is
 * nullable, so an unset value reads as null rather than zero.
 */
using System.Text.Json;

namespace quadavan.Services
{
    public class CachedInfo
    {
        /// <summary>
        /// The strings have no initializer, so a new instance also starts with null here.
        /// </summary>
        public string Uid { get; set; }
        public string Name { get; set; }
        public int? RecordId { get; set; }
        public int? TenantId { get; set; }
        public int? RegionId { get; set; }
        public int? SiteId { get; set; }
        public short? Model { get; set; }
        public int? FirstAllowedRegionId { get; set; }
        public int? VersionNumber { get; set; }
        public int? Camera1 { get; set; }
        public int? Camera2 { get; set; }
    }
}
