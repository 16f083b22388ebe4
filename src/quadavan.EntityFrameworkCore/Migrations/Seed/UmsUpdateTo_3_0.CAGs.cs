using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace quadavan.Migrations.Seed;

public partial class UmsUpdateTo_3_0
{
    /// <summary>
    /// Puts each controller access group in the region of its controller, or in the default region
    /// when the controller has none.
    /// </summary>
    private void UpdateCAGsRegion()
    {
        var defaultRegion = GetDefaultRegion();
        _context.ControllerAccessGroups.IgnoreQueryFilters().ExecuteUpdate(setters => setters.SetProperty(
            cag => cag.RegionId,
            cag => _context.Devices.Where(d => d.Id == cag.ControllerId).Select(d => d.RegionId).FirstOrDefault() ?? defaultRegion));
    }
}
