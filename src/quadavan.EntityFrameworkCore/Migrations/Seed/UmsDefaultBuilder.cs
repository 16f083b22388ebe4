/*
 * Base for seed builders that write Device rows through one shared context. The helpers add a
 * trial license device, eight holiday types and two timezones for a tenant, where a null tenantId
 * means the host. The holiday and timezone helpers first look for an existing row with query
 * filters ignored, so rows hidden by global filters still count. The license and holiday helpers
 * save immediately, but the timezone helper only adds entities, so its caller must call
 * SaveChanges.
 */
using Abp.Domain.Entities.Auditing;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization.Roles;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed
{
    public abstract class UmsDefaultBuilder
    {
        /// <summary>
        /// Supplied by the caller and never disposed here; derived builders use the same instance.
        /// </summary>
        protected readonly quadavanDbContext _context;

        public UmsDefaultBuilder(quadavanDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Builds a version 4.0 trial licence bound to this machine's fingerprint and expiring 60
        /// days from now, with Doors 5, Cards 5 and Operators 1. It is serialized to JSON, encoded,
        /// and stored as the Identity of a License device named after the customer.
        /// </summary>
        protected void AddTrialLicense(int? tenantId = null)
        {
            var info = new LicenceInfoDto()
            {
                LicVer = "4.0",
                InstallationId = CryptoPrivate.GetMachineFingerprint(),
                LastModified = DateTime.Now,
                CustomerName = "LordaVo License",
                LicenseExpiry = DateTime.Now.AddDays(60),
                TrialLicense = true,
                Edition = EditionType.Unlimited,
                Modules = new List<LicenseModule>()
            };
            // Module values are strings, so the interpolation turns 5 into "5".
            info.Modules.Add(new LicenseModule()
            {
                ModuleType = ModuleType.Doors,
                Value = $"{5}"
            });
            info.Modules.Add(new LicenseModule()
            {
                ModuleType = ModuleType.Cards,
                Value = $"{5}"
            });
            info.Modules.Add(new LicenseModule()
            {
                ModuleType = ModuleType.Operators,
                Value = $"{1}"
            });

            // Serialization happens before encoding; only the encoded string is stored.
            var json = JsonSerializer.Serialize(info);

            var licenseDevice = new Device()
            {
                CreationTime = DateTime.Now,
                TenantId = tenantId,
                Type = DeviceType.License,
                Identity = CryptoPrivate.EncodeWmsPlusLicense(json),
                Name = info.CustomerName
            };
            // No existence check is made, so each call adds another License device.
            _context.Devices.Add(licenseDevice);
            _context.SaveChanges();
        }

        protected void AddDefaultHolidayTypesIfNotExists(int? tenantId = null)
        {
            // When tenantId is null, EF Core turns this comparison into IS NULL, so it matches
            // host rows.
            var publicHoliday = _context.Devices.IgnoreQueryFilters().FirstOrDefault(item => item.Type == DeviceType.Holiday && item.TenantId == tenantId);
            if (publicHoliday == null)
            {
                // Addresses 1 to 8: address 1 is named "Public holiday" and the others "Holiday
                // type 2" through "Holiday type 8".
                for (int i = 1; i <= 8; i++)
                {
                    var holidayType = new Device()
                    {
                        CreationTime = DateTime.Now,
                        TenantId = tenantId,
                        Type = DeviceType.Holiday,
                        Address = i,
                        Name = i == 1 ? "Public holiday" : $"Holiday type {i}",
                    };
                    _context.Devices.Add(holidayType);
                    // Each holiday row is saved on its own, so if the loop fails partway the rows
                    // already saved stay in the database.
                    _context.SaveChanges();
                }
            }
        }

        protected void AddDefaultTimezonesIfNotExists(int? tenantId = null)
        {
            // Only the Address 0 timezone is checked: if it exists, nothing is added, even when
            // the Address 25 row is absent.
            var timeZoneAlways = _context.Devices.IgnoreQueryFilters().FirstOrDefault(
                item => item.Type == DeviceType.Timezone && item.Address == 0 && item.TenantId == tenantId);
            if (timeZoneAlways == null)
            {
                _context.Devices.Add(new Device()
                {
                    CreationTime = DateTime.Now,
                    TenantId = tenantId,
                    Type = DeviceType.Timezone,
                    Address = 0,
                    Name = "24HoursActive",
                });

                // These entities remain pending in the context until a later SaveChanges call.
                _context.Devices.Add(new Device()
                {
                    CreationTime = DateTime.Now,
                    TenantId = tenantId,
                    Type = DeviceType.Timezone,
                    Address = 25,
                    Name = "InService",
                });
            }
        }
    }
}
