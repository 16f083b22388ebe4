/*
 * Resolves a timezone name for a controller address. Two fixed addresses map to localized texts,
 * and any other address is looked up through the timezone-holiday links in the database.
 */
#nullable disable
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.BackgroundJobs;
using Abp.Dependency;
using Abp.Localization;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using quadavan;
using quadavan.Auditing;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.EntityFrameworkCore;
using quadavan.Localization;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Auditing;

public partial class AuditHelper
{
    protected async Task<string> GetTimezoneName(int controllerId, int address)
    {
        // Addresses 0 and 25 never reach the database, and a missing localization yields an empty
        // string instead of null.
        if (address == 0)
        {
            return _localizationSource.GetString("24HoursActive") ?? "";
        }

        if (address == 25)
        {
            return _localizationSource.GetString("InService") ?? "";
        }

        // A new context is created for each call and disposed when the method returns. The join
        // keeps links whose ControllerId and RecordNo match and whose device is a Timezone, and
        // returns the first such device's name, or null when none matches.
        using var _quadaVanServiceDbContext = quadavanServiceDbContext.CreateDbContext();
        return await _quadaVanServiceDbContext.TimezoneHolidayLinks
            .Join(_quadaVanServiceDbContext.Devices,
                link => link.DeviceId,
                dev => dev.Id,
                (link, dev) => new { link, dev })
            .Where(x => x.link.ControllerId == controllerId
                        && x.link.RecordNo == address
                        && x.dev.Type == DeviceType.Timezone)
            .Select(h => h.dev.Name)
            .FirstOrDefaultAsync();
    }
}
