/*
 * Exercises the video integration service in two ways: a disabled video system is created and read
 * back through the list and its configuration, and region rights are checked on edits. For the
 * second, two video integration devices are seeded directly, one with no region and one in a fresh
 * region. A newly made tenant admin, given no region here, then edits each under their own
 * session. The edit of the device with no region is saved, and the edit of the regional one is
 * refused.
 */
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.IdentityFramework;
using Abp.UI;
using quadavan.Authorization.Roles;
using quadavan.Authorization.Users;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Entities.VideoIntegration;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>The video systems the product links cameras from (WmsVideoIntegrationAppService).</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class VideoIntegrationTests : EventsTestBase
    {
        [Fact]
        public async Task Disabled_video_system_is_created_and_listed()
        {
            var name = UniqueName("Video");
            var service = Resolve<IWmsVideoIntegrationAppService>();

            // CreateOrEditVideoSystem returns the system's id, which is compared with the listed
            // row below.
            var id = await InUnitOfWork(() => service.CreateOrEditVideoSystem(new CreateOrEditVideoSystemDto
            {
                Name = name, Enabled = false, ProviderType = "Milestone", ServerUrl = "http://localhost:8081", Username = "viewer", Password = "secret"
            }));

            var list = await InUnitOfWork(() => service.GetAllVideoSystems(new GetAllWmsCommonsInput { Filter = name }));
            var row = Assert.Single(list.Items);
            Assert.Equal(id, row.Id);
            Assert.False(row.Enabled);
            // The server URL is read through the configuration call, separately from the list row.
            var config = await InUnitOfWork(() => service.GetVideoIntegrationConfig(id));
            Assert.Equal("http://localhost:8081", config.ServerUrl);
        }

        [Fact]
        public async Task Operator_cannot_edit_a_video_system_of_a_region_they_do_not_hold()
        {
            var name = UniqueName("Video");
            // The type the edit, get and delete read (241).
            var (openId, regionalId, regionId) = UsingDbContext(db =>
            {
                // The region is saved first so that its Id exists for the regional device.
                var region = db.Regions.Add(new Region { TenantId = 1, Name = name }).Entity;
                db.SaveChanges();
                var open = db.Devices.Add(new Device { TenantId = 1, Type = DeviceType.VideoIntegration, Name = name }).Entity;
                var regional = db.Devices.Add(new Device { TenantId = 1, Type = DeviceType.VideoIntegration, Name = name, RegionId = region.Id }).Entity;
                db.SaveChanges();
                return (open.Id, regional.Id, region.Id);
            });
            var service = Resolve<IWmsVideoIntegrationAppService>();
            // This local helper builds the edit input for a given device id and region; the open
            // device is edited with no region, and the regional one with its own region.
            CreateOrEditVideoSystemDto System(int id, int? region) => new CreateOrEditVideoSystemDto
            {
                Id = id, Name = name, RegionId = region, ProviderType = "Milestone", ServerUrl = "http://localhost:8081", Username = "viewer"
            };

            // The user name and email reuse the random part of name: Substring(6) skips the "Video
            // " prefix and leaves the eight hex digits.
            var user = new User { TenantId = 1, UserName = "op" + name.Substring(6), Name = "Video", Surname = "Operator", EmailAddress = $"op{name.Substring(6)}@example.com", IsActive = true };
            await InUnitOfWork(async () =>
            {
                (await Resolve<UserManager>().CreateAsync(user, "Operator-123")).CheckErrors();
                // Saving gives the new user its Id before the user is added to the admin role.
                await Resolve<IUnitOfWorkManager>().Current.SaveChangesAsync();
                (await Resolve<UserManager>().AddToRoleAsync(user, StaticRoleNames.Tenants.Admin)).CheckErrors();
            });

            // Session.Use makes tenant 1 and this user the caller for the calls inside the block,
            // so the region check is made for this user.
            using (Session.Use(1, user.Id))
            {
                // Editing the device with no region succeeds and returns the device's own id.
                Assert.Equal(openId, await InUnitOfWork(() => service.CreateOrEditVideoSystem(System(openId, null))));
                // The device in a region the user was not given is refused with
                // UserFriendlyException.
                await Assert.ThrowsAsync<UserFriendlyException>(() => InUnitOfWork(() => service.CreateOrEditVideoSystem(System(regionalId, regionId))));
            }
        }
    }
}
