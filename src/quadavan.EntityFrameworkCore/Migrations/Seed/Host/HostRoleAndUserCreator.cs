/*
 * Seeds the host admin role and the host admin user. The role is found or created first, because
 * the user's role link needs its Id. The user is created only when no host user with the admin
 * name exists; it then gets a role link, an account row and two notification subscriptions. Each
 * step is saved before the next one, so that generated Ids can be read.
 */
using System;
using System.Linq;
using System.Resources;
using Microsoft.EntityFrameworkCore;
using Abp;
using Abp.Authorization.Roles;
using Abp.Authorization.Users;
using Abp.Notifications;
using quadavan.Authorization;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.EntityFrameworkCore;
using quadavan.Notifications;
using quadavan.ServiceCore.Shared;

namespace quadavan.Migrations.Seed.Host;

public class HostRoleAndUserCreator
{
    private readonly quadavanDbContext _context;

    public HostRoleAndUserCreator(quadavanDbContext context)
    {
        _context = context;
    }

    public void Create()
    {
        CreateHostRoleAndUsers();
    }

    private void CreateHostRoleAndUsers()
    {
        // Admin role for host

        var adminRoleForHost = _context.Roles.IgnoreQueryFilters().FirstOrDefault(r => r.TenantId == null && r.Name == StaticRoleNames.Host.Admin);
        // A new role is static and default, and it is saved here so its Id exists for the UserRole
        // row below.
        if (adminRoleForHost == null)
        {
            adminRoleForHost = _context.Roles.Add(new Role(null, StaticRoleNames.Host.Admin, StaticRoleNames.Host.Admin) { IsStatic = true, IsDefault = true }).Entity;
            _context.SaveChanges();
        }

        // Admin user for host

        var adminUserForHost = _context.Users.IgnoreQueryFilters().FirstOrDefault(u => u.TenantId == null && u.UserName == AbpUserBase.AdminUserName);
        // If a host admin already exists, nothing after this check is looked at or added, even if
        // its role link or subscriptions are missing.
        if (adminUserForHost == null)
        {
            // This initial value is overwritten when the key is read; if reading fails, the method
            // returns before the value is used.
            string pwd = "<ENCRYPTED_ADMIN_PASSWORD>";

            try
            {
                pwd = CryptoPrivate.GetResourceKey(CryptoHelper.PrivateKeyType.Key_Domain);
            }
            catch (Exception e) when (e is MissingManifestResourceException or ArgumentNullException)
            {
                // The password is a key of the product's key resource; without that resource (or
                // with a resource set that lacks its keys) no host admin is made.
                return;
            }
            var defaultAdmin = new User
            {
                TenantId = null,
                UserName = AbpUserBase.AdminUserName,
                Name = AbpUserBase.AdminUserName,
                Surname = "admin",
                EmailAddress = "admin@aspnetzero.com",
                IsEmailConfirmed = true,
                ShouldChangePasswordOnNextLogin = false,
                IsActive = true,
                Password = pwd
            };
            // Fills the normalized name fields before the row is stored.
            defaultAdmin.SetNormalizedNames();

            adminUserForHost = _context.Users.Add(defaultAdmin).Entity;
            // Saving here assigns the user's Id, which the role link, the account row and both
            // subscriptions need.
            _context.SaveChanges();
            _context.UserRoles.Add(new UserRole(null, adminUserForHost.Id, adminRoleForHost.Id));
            _context.SaveChanges();
            // The account row copies the user's name and email and has a null tenant.
            _context.UserAccounts.Add(new UserAccount { TenantId = null, UserId = adminUserForHost.Id, UserName = AbpUserBase.AdminUserName, EmailAddress = adminUserForHost.EmailAddress });
            _context.SaveChanges();

            // Notification subscription for admin user.
            _context.NotificationSubscriptions.Add(new NotificationSubscriptionInfo(SequentialGuidGenerator.Instance.Create(), null, adminUserForHost.Id, AppNotificationNames.NewTenantRegistered));
            _context.NotificationSubscriptions.Add(new NotificationSubscriptionInfo(SequentialGuidGenerator.Instance.Create(), null, adminUserForHost.Id, AppNotificationNames.NewUserRegistered));
            _context.SaveChanges();
        }
    }
}
