/*
 * Create makes one pass for the tenant given at construction: the Admin and User roles, then
 * Admin's permissions, then the admin user and its link to Admin. Every new row carries that
 * tenant id. Each new role and the new user are saved at once, because later steps need their
 * generated Ids.
 */
using System;
using System.Linq;
using System.Reflection;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using quadavan.Authorization;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed.Tenants;

/// <summary>
/// Seeds a tenant's static roles (Admin with every permission, User as the default role) and its
/// admin user. Each step looks for its rows first, so running it again adds only what is missing.
/// </summary>
public class TenantRoleAndUserBuilder
{
    private readonly quadavanDbContext _context;
    private readonly int _tenantId;

    public TenantRoleAndUserBuilder(quadavanDbContext context, int tenantId)
    {
        _context = context;
        _tenantId = tenantId;
    }

    public void Create()
    {
        CreateRolesAndUsers();
    }

    private void CreateRolesAndUsers()
    {
        // Query filters are bypassed, so a row they would hide still counts as present and no
        // second Admin role is added for the tenant.
        var adminRole = _context.Roles.IgnoreQueryFilters().FirstOrDefault(r => r.TenantId == _tenantId && r.Name == StaticRoleNames.Tenants.Admin);
        if (adminRole == null)
        {
            adminRole = _context.Roles.Add(new Role(_tenantId, StaticRoleNames.Tenants.Admin, StaticRoleNames.Tenants.Admin) { IsStatic = true }).Entity;
            // Saved here so the new role has its generated Id before GrantAllPermissions and the
            // UserRole link read it.
            _context.SaveChanges();
        }

        var userRole = _context.Roles.IgnoreQueryFilters().FirstOrDefault(r => r.TenantId == _tenantId && r.Name == StaticRoleNames.Tenants.User);
        if (userRole == null)
        {
            // Only this role is marked default; its reference is not kept because nothing below
            // uses it.
            _context.Roles.Add(new Role(_tenantId, StaticRoleNames.Tenants.User, StaticRoleNames.Tenants.User) { IsStatic = true, IsDefault = true });
            _context.SaveChanges();
        }

        // Runs even when the role already existed, so a permission added to AppPermissions since
        // the last run is granted now.
        GrantAllPermissions(adminRole);

        var adminUser = _context.Users.IgnoreQueryFilters().FirstOrDefault(u => u.TenantId == _tenantId && u.UserName == AbpUserBase.AdminUserName);
        if (adminUser == null)
        {
            adminUser = new User
            {
                TenantId = _tenantId,
                UserName = AbpUserBase.AdminUserName,
                Name = AbpUserBase.AdminUserName,
                Surname = AbpUserBase.AdminUserName,
                EmailAddress = "admin@defaulttenant.com",
                IsEmailConfirmed = true,
                ShouldChangePasswordOnNextLogin = false,
                IsActive = true
            };
            // Only the hash of User.DefaultPassword is stored, made with default hasher options.
            adminUser.Password = new PasswordHasher<User>(new OptionsWrapper<PasswordHasherOptions>(new PasswordHasherOptions()))
                .HashPassword(adminUser, User.DefaultPassword);
            adminUser.SetNormalizedNames();

            _context.Users.Add(adminUser);
            // Saved first, as the role link needs the generated user Id.
            _context.SaveChanges();

            _context.UserRoles.Add(new UserRole(_tenantId, adminUser.Id, adminRole.Id));
            _context.SaveChanges();
        }
    }

    /// <summary>
    /// Grants the role every permission name of AppPermissions and every report permission it has
    /// no row for; a permission the role is refused keeps its row.
    /// </summary>
    private void GrantAllPermissions(Role role)
    {
        // Every public const string of AppPermissions, plus one name per ReportType member: a
        // member X gives the Pages_Reports value followed by ".X". Distinct drops a name found in
        // both.
        var names = typeof(AppPermissions).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue())
            .Concat(Enum.GetNames(typeof(ReportType)).Select(r => $"{AppPermissions.Pages_Reports}.{r}"))
            .Distinct()
            .ToList();

        // All names the role has rows for, granted or not, so Except below leaves a refused
        // permission as it is.
        var existing = _context.RolePermissions.IgnoreQueryFilters()
            .Where(p => p.TenantId == _tenantId && p.RoleId == role.Id)
            .Select(p => p.Name)
            .ToList();

        foreach (var name in names.Except(existing))
        {
            _context.Permissions.Add(new RolePermissionSetting
            {
                TenantId = _tenantId,
                Name = name,
                IsGranted = true,
                RoleId = role.Id
            });
        }

        // One save for all new rows; when nothing is missing it writes nothing.
        _context.SaveChanges();
    }
}
