using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// A column of a listed device shows its value only when the device's site is one the
        /// operator may see (any site when no site restriction applies); otherwise it is blank.
        /// </summary>
        private string SetAllowedColumn(int? siteId, int userId, int? address, DeviceType deviceType, string value, string column)
        {
            return CheckAccessibleSitesCount == 0 || AccessibleSiteIds.Contains(siteId) ? value : string.Empty;
        }
    }
}
