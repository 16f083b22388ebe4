/*
 * Seeds default Device rows for a tenant: a trial license, eight holiday types and two timezone
 * entries. Derived builders share the protected _context and call these helpers. The holiday and
 * timezone helpers first look for an existing row of that type for the same tenant, so running
 * them again adds nothing. The license helper has no such check and adds a new row on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Abp.Domain.Entities.Auditing;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed;

public abstract class UmsDefaultBuilder
{
    protected readonly quadavanDbContext _context;

    public UmsDefaultBuilder(quadavanDbContext context)
    {
        _context = context;
    }

    // add on trial license
    protected void AddTrialLicense(int? tenantId = null)
    {
        // The trial expires 60 days after the local time of seeding. Modules starts as an empty
        // list so the three Add calls below can fill it.
        LicenceInfoDto licenseInfoDto = new LicenceInfoDto
        {
            LicVer = "3.0",
            InstallationId = CryptoPrivate.GetInstallationId(),
            LastModified = DateTime.Now,
            CustomerName = "LordaVo License",
            LicenseExpiry = DateTime.Now.AddDays(60),
            TrialLicense = true,
            Edition = EditionType.Standard,
            Modules = new List<LicenseModule>()
        };
        licenseInfoDto.Modules.Add(new LicenseModule{ ModuleType = ModuleType.ScheduledReports, Value = "5"});
        licenseInfoDto.Modules.Add(new LicenseModule{ ModuleType = ModuleType.AlarmMonitoring, Value = "5"});
        licenseInfoDto.Modules.Add(new LicenseModule{ ModuleType = ModuleType.APIV3, Value = "1"});
        // The DTO is serialized to JSON, encoded by CryptoPrivate.EncodeWmsPlusLicense and stored
        // as the Identity of a Device of type License. The license therefore lives in the devices
        // table and not in a table of its own.
        var devLicenseInfo = JsonSerializer.Serialize(licenseInfoDto);
        Device device = new()
        {
            CreationTime = DateTime.Now,
            TenantId = tenantId,
            Type = DeviceType.License,
            Identity = CryptoPrivate.EncodeWmsPlusLicense(devLicenseInfo),
            Name = licenseInfoDto.CustomerName
        };
        _context.Devices.Add(device);
        // Saves at once, so the license row exists even if a later seeding step fails.
        _context.SaveChanges();
    }

    protected void AddDefaultHolidayTypesIfNotExists(int? tenantId = null)
    {
        // Checks for any HolidayDay row for the tenant. EF Core treats a null tenantId as IS NULL
        // here, so host seeding matches only rows that have no tenant.
        if (_context.Devices.FirstOrDefault(item => item.Type == DeviceType.HolidayDay && item.TenantId == tenantId) == null)
        {
            // Addresses run from 1 to 8. Address 1 is named "Public holiday" and the others follow
            // the pattern, for example 3 gives "Holiday type 3".
            for (var address = 1; address <= 8; address++)
            {
                var device = new Device
                {
                    CreationTime = DateTime.Now,
                    TenantId = tenantId,
                    Type = DeviceType.HolidayDay,
                    Address = address,
                    Name = (address == 1) ? "Public holiday" : $"Holiday type {address}"
                };
                _context.Devices.Add(device);
                // Saves inside the loop, so each holiday type is written with its own round trip.
                _context.SaveChanges();
            }
        }
    }

    protected void AddDefaultTimezonesIfNotExists(int? tenantId = null)
    {
        // Only the address-0 entry is checked, and its presence is taken to mean both timezone
        // entries already exist.
        if (_context.Devices.FirstOrDefault( item => item.Type == DeviceType.TimeZone && item.Address == 0 && item.TenantId == tenantId)== null)
        {
            // Nothing in this method calls SaveChanges, so these two entries stay pending in the
            // context until a later save.
            _context.Devices.Add(new Device
            {
                CreationTime = DateTime.Now,
                TenantId = tenantId,
                Type = DeviceType.TimeZone,
                Address = 0,
                Name = "24HoursActive"
            });
            _context.Devices.Add(new Device
            {
                CreationTime = DateTime.Now,
                TenantId = tenantId,
                Type = DeviceType.TimeZone,
                Address = 25,
                Name = "InService"
            });
        }
    }
}
