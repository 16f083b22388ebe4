/*
 * Seeds one tenant's base data: a read-only Default department, holiday types and time zones,
 * three system devices, an internal full-access region linked to the tenant's admin, and a default
 * region. When the tenant has no live site, it also creates a trial licence and a default site.
 * Each item is looked up with query filters ignored and created only if missing, and each insert
 * is saved at once so later steps can read its Id. The holiday, time-zone and licence steps are
 * inherited helpers keyed by the tenant Id. CreateDefaultUserPermissions is not called by Create.
 */
using System;
using System.Linq;
using System.Resources;
using Abp.Authorization.Roles;
using Microsoft.EntityFrameworkCore;
using quadavan.Authorization;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed.Tenants;

public class UmsDefaultTenantBuilder : UmsDefaultBuilder
{
    /// <summary>
    /// Tenant that every row is written for; it is set once in the constructor.
    /// </summary>
    private readonly int _tenantId;

    public UmsDefaultTenantBuilder(quadavanDbContext context, int tenantId)
        : base(context)
    {
        _tenantId = tenantId;
    }

    public void Create()
    {
        CreateDefaultDepartment();

        CreateTenantDevice();
    }

    private void CreateDefaultDepartment()
    {
        // The department is matched by tenant and the exact name Default, so a renamed department
        // leads to a new one being made.
        var department = _context.Departments.IgnoreQueryFilters().FirstOrDefault(d => d.TenantId == _tenantId && d.Name == "Default");
        if (department == null)
        {
            _context.Departments.Add(new Department
            {
                TenantId = _tenantId,
                Name = "Default",
                ReadOnly = true
            });
            _context.SaveChanges();
        }
    }

    private void CreateTenantDevice()
    {
        // These inherited steps run first on every call, before any device check.
        AddDefaultHolidayTypesIfNotExists(_tenantId);
        AddDefaultTimezonesIfNotExists(_tenantId);

        // One device of this type is kept per tenant; any such device blocks a new one, whatever
        // its address.
        var wms = _context.Devices.IgnoreQueryFilters()
            .FirstOrDefault(d => d.TenantId == _tenantId && d.Type == DeviceType.WmsPlusSystem);
        if (wms == null)
        {
            _context.Devices.Add(new Entities.Device
            {
                TenantId = _tenantId,
                Type = DeviceType.WmsPlusSystem,
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.WmsPlusSystem, 0, _tenantId),
                Name = "LordaVo System",
            });

            _context.SaveChanges();
        }

        // The cardholder and operator system devices are matched at address 0, so devices of those
        // types at other addresses do not count.
        var systemReader = _context.Devices.IgnoreQueryFilters()
            .FirstOrDefault(d => d.TenantId == _tenantId && d.Type == DeviceType.CardHolder && d.Address == 0);
        if (systemReader == null)
        {
            _context.Devices.Add(new Entities.Device
            {
                TenantId = _tenantId,
                Type = DeviceType.CardHolder,
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.CardHolder, _tenantId, 0),
                Name = "System Cardholders",
                Address = 0,
            });
            _context.SaveChanges();
        }
        var systemOperator = _context.Devices.IgnoreQueryFilters()
            .FirstOrDefault(d => d.TenantId == _tenantId && d.Type == DeviceType.Operator && d.Address == 0);
        if (systemOperator == null)
        {
            _context.Devices.Add(new Entities.Device
            {
                TenantId = _tenantId,
                Type = DeviceType.Operator,
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Operator, _tenantId, 0),
                Name = "System Operators",
                Address = 0,
            });
            _context.SaveChanges();
        }

        // The full-access region is identified by its tenant, the Internal flag and its exact
        // name.
        var fullRegion = _context.Regions.IgnoreQueryFilters()
            .FirstOrDefault(x => x.TenantId == _tenantId && x.Internal == true && x.Name == "FullAccessRegion");
        if (fullRegion == null)
        {
            fullRegion = new Region
            {
                TenantId = _tenantId,
                Internal = true,
                Name = "FullAccessRegion",
                Notes = "Internal generated for full access region",
                ReadOnly = true
            };

            _context.Regions.Add(fullRegion);
            _context.SaveChanges();
        }

        if (fullRegion != null)
        {
            // The admin is found by the literal user name admin in this tenant. If there is no
            // such user yet, no link is made, and a later run can add it.
            var admin = _context.Users.IgnoreQueryFilters().FirstOrDefault(u => u.TenantId == _tenantId && u.UserName == "admin");
            if (admin != null)
            {
                // The existing-row check filters by map type, region and user Id, which is cast to
                // int to fit PrimaryId; it does not filter by tenant.
                if (_context.RegionMaps.IgnoreQueryFilters()
                        .FirstOrDefault(x => x.MapType == RegionMapType.Permission && x.RegionId == fullRegion.Id && x.PrimaryId == (int)admin.Id) ==
                    null)
                {
                    _context.RegionMaps.Add(new RegionMap
                    {
                        MapType = RegionMapType.Permission,
                        RegionId = fullRegion.Id,
                        PrimaryId = (int)admin.Id

                    });
                    _context.SaveChanges();
                }
            }
        }

        // Any non-internal region of the tenant counts as the default, so a tenant that already
        // has a region of its own gets no System Default Region.
        var defaultRegion = _context.Regions.IgnoreQueryFilters().FirstOrDefault(x => x.TenantId == _tenantId && x.Internal == false);
        if (defaultRegion == null)
        {
            defaultRegion = new Region
            {
                TenantId = _tenantId,
                Name = "System Default Region",
                Notes = "Internal generated region",
                ReadOnly = true
            };
            _context.Regions.Add(defaultRegion);
            _context.SaveChanges();
        }

        // Only sites that are not soft-deleted count, so a tenant whose sites were all deleted
        // gets a trial licence and a default site again.
        var site = _context.Sites.IgnoreQueryFilters().FirstOrDefault(x => x.TenantId == _tenantId && x.IsDeleted == false);
        if (site == null)
        {
            try
            {
                // If the licence step throws one of the two resource exceptions, the site below is
                // still created; any other exception propagates and stops the seeding.
                AddTrialLicense(_tenantId);
            }
            catch (Exception e) when (e is MissingManifestResourceException or ArgumentNullException)
            {
                // The licence is bound and signed with keys of the product's key resource; without
                // that resource (or its keys) no trial licence is made.
            }

            var defaultSite = new Site
            {
                TenantId = _tenantId,
                Name = "System Default Site",
                Contact = "Internal generated site",
                ReadOnly = true
            };

            _context.Sites.Add(defaultSite);
            _context.SaveChanges();
        }
    }

    // This is sample default user permissions, Only need when define new user role.
    public void CreateDefaultUserPermissions()
    {
        // Only a role of this tenant named User that is not deleted receives the grants; otherwise
        // nothing happens.
        var userRole = _context.Roles.IgnoreQueryFilters().Where(r => r.TenantId == _tenantId && !r.IsDeleted && r.Name == StaticRoleNames.Tenants.User).FirstOrDefault();
        if (userRole != null)
        {
            var roleId = userRole.Id;
            // A Pages grant on this role is taken to mean the set is already present, so all five
            // grants are skipped.
            var user = _context.RolePermissions.IgnoreQueryFilters().Where(p => p.Name == AppPermissions.Pages && p.TenantId == _tenantId && p.RoleId == roleId).FirstOrDefault();
            if (user == null)
            {
                _context.Permissions.Add(new RolePermissionSetting
                {
                    TenantId = _tenantId,
                    Name = AppPermissions.Pages,
                    IsGranted = true,
                    RoleId = roleId
                });

                _context.Permissions.Add(new RolePermissionSetting
                {
                    TenantId = _tenantId,
                    Name = AppPermissions.Pages_Tenant_Dashboard,
                    IsGranted = true,
                    RoleId = roleId
                });

                _context.Permissions.Add(new RolePermissionSetting
                {
                    TenantId = _tenantId,
                    Name = AppPermissions.Pages_HistoryLogs,
                    IsGranted = true,
                    RoleId = roleId
                });

                _context.Permissions.Add(new RolePermissionSetting
                {
                    TenantId = _tenantId,
                    Name = AppPermissions.Pages_Reports,
                    IsGranted = true,
                    RoleId = roleId
                });
                // The name joins the Pages_Reports permission name, a dot and DeviceReport as
                // text. For example, "X" and DeviceReport give "X.DeviceReport".
                _context.Permissions.Add(new RolePermissionSetting
                {
                    TenantId = _tenantId,
                    Name = $"{AppPermissions.Pages_Reports}.{ReportType.DeviceReport}",
                    IsGranted = true,
                    RoleId = roleId
                });

                // All five grants are written in this one save.
                _context.SaveChanges();
            }
        }
    }
}
