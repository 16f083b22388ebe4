/*
 * Base for the update steps. GetCurrentVersion reads the version string from the Host device's
 * Identity and converts it to major * 100 + minor, which each step compares against its threshold.
 * GetDefaultRegion picks the region those steps assign.
 */
using System.Linq;
using Abp.Collections.Extensions;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed
{
    public abstract class UmsUpdateBase
    {
        private readonly quadavanDbContext _context;

        public UmsUpdateBase(quadavanDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Needs at least three dot-separated parts: "3.2.1" gives 302, "3.2" gives 0, and a part
        /// that is not a number counts as 0, so "x.5.1" gives 5.
        /// </summary>
        public static int ExtractVersionNumber(string version)
        {
            int returnVersion = 0;
            if (!string.IsNullOrEmpty(version))
            {
                string[] parts = version.Split('.');
                if (parts.Length > 2)
                {
                    int.TryParse(parts[0], out var majorVer);
                    int.TryParse(parts[1], out var minorVer);
                    returnVersion = majorVer * 100 + minorVer;
                }
            }

            return returnVersion;
        }

        protected int GetCurrentVersion()
        {
            int currentVersion = 0;
            // With no Host device, or one with an empty Identity, the version is 0 and every
            // update step runs.
            var host = _context.Devices.FirstOrDefault(x => x.Type == DeviceType.Host);
            if (host != null && !host.Identity.IsNullOrEmpty())
            {
                currentVersion = ExtractVersionNumber(host.Identity);
            }

            return currentVersion;
        }

        /// <summary>
        /// Returns the first non-internal read-only region, or 2 when none exists.
        /// </summary>
        protected int GetDefaultRegion()
        {
            int regionId = 2;  // Root region.
            var originalRegion = _context.Regions.FirstOrDefault(
                region => region.Internal == false && region.ReadOnly == true);
            if (originalRegion != null)
            {
                regionId = originalRegion.Id; // User's configured default region.
            }

            return regionId;
        }
    }
}
