/*
 * Shared base for the versioned update scripts. The schema version is read from the Identity of
 * the first Controller device and turned into major*100+minor. Each script compares that number
 * with its threshold to skip work already done. A missing controller or empty Identity gives 0, so
 * every script runs. A default-region lookup is also provided.
 */
using System.Linq;
using Abp.Collections.Extensions;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed;

public abstract class UmsUpdateBase
{
    private readonly quadavanDbContext _context;

    public UmsUpdateBase(quadavanDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Convert a version string like "2.2.0.1" into a 3 digit integer (202)
    /// </summary>
    public static int ExtractVersionNumber(string version)
    {
        var result = 0;
        if (!string.IsNullOrEmpty(version))
        {
            var strNumbers = version.Split('.');
            if (strNumbers.Length > 2)
            {
                // A part that fails to parse counts as 0, so "x.2.0" gives 2.
                _= int.TryParse(strNumbers[0], out int major);
                _= int.TryParse(strNumbers[1], out int minor);
                result = major * 100 + minor;
            }
        }
        return result;
    }

    protected int GetCurrentVersion()
    {
        var result = 0;
        // Takes the first Controller row only. Its Identity holds the version string.
        var versionDevice = _context.Devices.FirstOrDefault(x => (int)x.Type == (int)DeviceType.Controller);
        if (versionDevice != null && !versionDevice.Identity.IsNullOrEmpty())
        {
            result = ExtractVersionNumber(versionDevice.Identity);
        }
        return result;
    }

    protected int GetDefaultRegion()
    {
        // Falls back to region id 2 when no non-internal, read-only region exists.
        var result = 2;
        var region = _context.Regions.FirstOrDefault(region => region.Internal == false && region.ReadOnly == true);
        if (region != null)
        {
            result = region.Id;
        }
        return result;
    }
}
