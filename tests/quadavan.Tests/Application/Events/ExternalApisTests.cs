/*
 * Drives the external and third-party API services through the container, with every service call
 * wrapped in the base class's unit of work. Refusals are judged three ways: by the returned error
 * code, by the Code on the thrown exception, or by a thrown authorization exception. The records
 * each test needs are written straight through the database context beforehand, with generated
 * names and keys, so tests sharing the database collection don't meet each other's rows. The
 * permission test signs in a user whose only role carries one permission and asks the
 * authorization helper about two methods rather than calling them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Authorization;
using quadavan.Authorization;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Entities.ExternalAPIs;
using quadavan.LordaVo;
using quadavan.LordaVo.ExternalAPIs;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>
    /// The external API (LordavoExternalAPIs) and the third-party API (Lordavo3rdPartyAppService): a key
    /// is taken only from an API operator, the API answers only a registered one, and its region endpoints
    /// ask the region permission of their kind (view to list, create or edit to save).
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class ExternalApisTests : EventsTestBase
    {
        [Fact]
        public async Task Registering_a_key_as_an_operator_who_is_no_api_user_is_refused()
        {
            var apiKey = UniqueName("key");
            UsingDbContext(db =>
            {
                // The device carries the key as its Identity, yet no operator is made an API user,
                // so registering that key is expected to yield InvalidApiUser.
                db.Devices.Add(new Device { TenantId = 1, Type = DeviceType.ActiveApiDevice, Name = "Api", Identity = apiKey, Enabled = true });
                return 0;
            });

            var result = await InUnitOfWork(() => Resolve<ILordavoExternalAPIs>().RegisterApiKey(new RegisterApiInput { ApiKey = apiKey }));

            Assert.Equal(ErrorCode.InvalidApiUser, result);
        }

        [Fact]
        public async Task Third_party_api_refuses_an_operator_without_a_registered_key()
        {
            // The door gets a real uid from MakeDevice, so the call has an existing device to ask
            // about and the refusal must come from the missing key.
            var door = MakeDevice(DeviceType.Door, UniqueName("Door"));

            var refused = await Assert.ThrowsAsync<LordavoException>(() =>
                InUnitOfWork(() => Resolve<Lordavo3rdPartyAppService>().GetDeviceStatusByUid(door.DeviceUid)));
            // The refusal is read from the Code on LordavoException, not from an HTTP response.
            Assert.Equal(401, refused.Code);
        }

        [Fact]
        public async Task Selected_items_only_lists_the_ticked_api_alone()
        {
            // Both APIs sit in one fresh region, so the region filter narrows the page to these
            // two and only the selection can tell them apart.
            var regionId = UsingDbContext(db => db.Regions.Add(new Region { Name = UniqueName("Region"), TenantId = 1 }).Entity).Id;
            var ticked = UsingDbContext(db => db.Devices.Add(new Device { TenantId = 1, Type = DeviceType.Cardholder_API, Name = UniqueName("Api"), Identity = UniqueName("key"), RegionId = regionId }).Entity).Id;
            // This second API is never ticked; it is the one SelectedItemsOnly must leave out.
            UsingDbContext(db => db.Devices.Add(new Device { TenantId = 1, Type = DeviceType.Cardholder_API, Name = UniqueName("Api"), Identity = UniqueName("key"), RegionId = regionId }));
            var list = Resolve<IListAppService>();
            // Clearing first drops ticks left on this list type by earlier tests, which could
            // otherwise add rows to the page.
            await InUnitOfWork(() => list.ClearSelection(DeviceType.Cardholder_API));
            await InUnitOfWork(() => list.UpdateSelection(new ListSelectionDto { ListItems = new List<ListItem> { new ListItem { Id = ticked, Checked = true } } }));

            // The Filter value SelectedItemsOnly acts as a mode, with List naming whose selection
            // applies; Assert.Single then demands the ticked API and nothing else.
            var page = await InUnitOfWork(() => Resolve<IWmsApisAppService>().GetAll(new GetApisInput { Filter = "SelectedItemsOnly", List = DeviceType.Cardholder_API, RegionIdsFilter = new List<int> { regionId } }));

            Assert.Equal(ticked, Assert.Single(page.Items).Id);
        }

        [Fact]
        public async Task Third_party_api_lets_a_region_viewer_list_regions_but_not_create_or_update_one()
        {
            var userId = await MakeUserWithOnly(AppPermissions.Pages_Administration_Regions);

            // Until disposal the session is tenant 1 and this user, so the helper checks this
            // user's permissions.
            using (Session.Use(1, userId))
            {
                // as the web host's authorization filter checks the action
                var type = typeof(Lordavo3rdPartyAppService);
                // This call must pass with only the regions page permission; a throw here fails
                // the test.
                await InUnitOfWork(() => Resolve<IAuthorizationHelper>().AuthorizeAsync(type.GetMethod(nameof(Lordavo3rdPartyAppService.GetRegions)), type));
                await Assert.ThrowsAsync<AbpAuthorizationException>(() => InUnitOfWork(() => Resolve<IAuthorizationHelper>().AuthorizeAsync(
                    type.GetMethod(nameof(Lordavo3rdPartyAppService.CreateOrUpdateRegion)), type)));
            }
        }
    }
}
