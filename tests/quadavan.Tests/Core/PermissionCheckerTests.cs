/*
 * Checks that a user in a role granted only the devices page permission is granted that permission
 * and refused the delete permission. A role and a user are created and linked in one unit of work
 * under the Default tenant's session. The permission checker then reads them in a second unit of
 * work.
 */
using System;
using System.Threading.Tasks;
using Abp;
using Abp.Authorization;
using Abp.Domain.Uow;
using Abp.IdentityFramework;
using Abp.Runtime.Session;
using quadavan.Authorization;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using Xunit;

namespace quadavan.Tests.Core
{
    [Collection(CoreDatabaseCollection.Name)]
    public class PermissionCheckerTests : CoreTestBase
    {
        /// <summary>
        /// The Default tenant's id, used for the session, the role and the user.
        /// </summary>
        private const int DefaultTenantId = 1;

        [Fact]
        public async Task A_role_is_refused_the_permission_it_lacks()
        {
            var unitOfWorkManager = Resolve<IUnitOfWorkManager>();
            var roleManager = Resolve<RoleManager>();
            var userManager = Resolve<UserManager>();
            var permissionManager = Resolve<IPermissionManager>();
            // Eight hex characters keep the role, user name and email distinct between runs on the
            // same database.
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            long userId;

            // The session is set to the tenant with no user, so the managers work within that
            // tenant.
            using (Resolve<IAbpSession>().Use(DefaultTenantId, null))
            using (var uow = unitOfWorkManager.Begin())
            {
                var role = new Role(DefaultTenantId, "Viewers" + suffix, "Device viewers " + suffix);
                (await roleManager.CreateAsync(role)).CheckErrors();
                // Saving here assigns the role's id before the permission is granted to it.
                await unitOfWorkManager.Current.SaveChangesAsync();
                await roleManager.GrantPermissionAsync(role, permissionManager.GetPermission(AppPermissions.Pages_Devices));

                var user = new User
                {
                    TenantId = DefaultTenantId,
                    UserName = "viewer" + suffix,
                    Name = "Device",
                    Surname = "Viewer",
                    EmailAddress = $"viewer{suffix}@example.com",
                    IsActive = true
                };
                (await userManager.CreateAsync(user, "Viewer-123")).CheckErrors();
                // The user is saved before AddToRoleAsync, so its id exists for the user-role
                // link.
                await unitOfWorkManager.Current.SaveChangesAsync();
                (await userManager.AddToRoleAsync(user, role.Name)).CheckErrors();
                await uow.CompleteAsync();
                // The id is read after the unit of work completes and is used in the second unit
                // of work.
                userId = user.Id;
            }

            var permissionChecker = Resolve<IPermissionChecker>();
            using (Resolve<IAbpSession>().Use(DefaultTenantId, null))
            using (var uow = unitOfWorkManager.Begin())
            {
                var viewer = new UserIdentifier(DefaultTenantId, userId);
                Assert.True(await permissionChecker.IsGrantedAsync(viewer, AppPermissions.Pages_Devices));
                // Only Pages_Devices was granted to the role, so the delete permission must be
                // refused.
                Assert.False(await permissionChecker.IsGrantedAsync(viewer, AppPermissions.Pages_Devices_Delete));
                await uow.CompleteAsync();
            }
        }
    }
}
