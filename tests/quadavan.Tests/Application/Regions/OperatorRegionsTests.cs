/*
 * Checks that regions saved for an operator through the regions service are the ones the login
 * permission manager later reports. It creates a region and a user, sets the region permission,
 * then reads the login permission. Each step runs in its own unit of work, so each later step
 * reads what the earlier one committed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.IdentityFramework;
using quadavan.Authorization.Users;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Regions
{
    [Collection(ApplicationDatabaseCollection.Name)]
    public class OperatorRegionsTests : RegionsGroupTestBase
    {
        /// <summary>The regions set on an operator's edit page are the ones their login permission reads.</summary>
        [Fact]
        public async Task Regions_set_for_an_operator_are_their_login_regions()
        {
            var name = NewName("Op");
            // The region is written straight to the database, so only its id is needed by the
            // later steps.
            var regionId = UsingDbContext(db =>
            {
                var region = new Region { TenantId = 1, Name = name };
                db.Regions.Add(region);
                db.SaveChanges();
                return region.Id;
            });
            var unitOfWorkManager = Resolve<IUnitOfWorkManager>();
            long userId;
            using (var uow = unitOfWorkManager.Begin())
            {
                // NewName gives "Op " plus eight hex characters, so Substring(3) keeps the hex
                // part; "Op 1a2b3c4d" gives the user name "op1a2b3c4d".
                var suffix = name.Substring(3);
                var user = new User
                {
                    TenantId = 1, UserName = "op" + suffix, Name = "Region", Surname = "Operator",
                    EmailAddress = $"op{suffix}@example.com", IsActive = true
                };
                (await Resolve<UserManager>().CreateAsync(user, "Operator-123")).CheckErrors();
                await uow.CompleteAsync();
                userId = user.Id;
            }

            // The user's unit of work has already completed, so this step sees the saved user.
            using (var uow = unitOfWorkManager.Begin())
            {
                await Resolve<IWmsRegionsAppService>().SetUserRegionsPermission(new UserPermissionDto
                {
                    UserId = userId, FullAccess = false, RegionIds = new List<int> { regionId }
                });
                await uow.CompleteAsync();
            }

            using (var uow = unitOfWorkManager.Begin())
            {
                var permission = await Resolve<ServicePermissionManager>().GetUserLoginPermissionAsync(userId);
                // FullAccess was set to false, so the permission must be limited to the listed
                // regions rather than open to all.
                Assert.False(permission.FullAccess);
                Assert.Contains(regionId, permission.RegionIds);
                await uow.CompleteAsync();
            }
        }
    }
}
