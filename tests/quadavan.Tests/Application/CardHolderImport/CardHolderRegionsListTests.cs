/*
 * Checks the card holder regions list through WmsCardHoldersAppService and IListAppService. Each
 * test stores a region and a card holder with a fresh name. It then runs the three calls the web
 * client makes, each in its own completed unit of work: InitialiseList for the card holder,
 * UpdateSelection ticking the region, and ApplySelectedList with an operation. It then polls
 * RegionMaps for the CardHolder map row, or checks that none was written. The first test also
 * reads GetOperationList for Assign and Unassign to check where the region is listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.UI;
using quadavan.Entities;
using quadavan.Entities.Common;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.CardHolderImport
{
    /// <summary>
    /// The regions list of a card holder's edit dialog: the list is opened for the card holder, a region is
    /// ticked and the selection applied (assign / unassign), as the web client drives WmsCardHoldersAppService.
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class CardHolderRegionsListTests : ApplicationTestBase
    {
        [Fact]
        public async Task Region_is_assigned_and_unassigned_through_the_list()
        {
            var (cardholderId, regionId) = MakeCardholderAndRegion();

            // This opens the list, ticks the region and applies Assign. The map row appears later,
            // hence the wait that follows.
            await SelectAndApply(cardholderId, regionId, ListOperationType.Assign);
            await WaitUntil(() => HasRegionMap(cardholderId, regionId));

            // Once mapped, the region is listed under Assign and no longer under Unassign. After
            // the unassign below, it is listed under Unassign again.
            var assigned = await GetList(cardholderId, ListOperationType.Assign);
            Assert.Contains(assigned.Items, x => x.Id == regionId);
            var unassigned = await GetList(cardholderId, ListOperationType.Unassign);
            Assert.DoesNotContain(unassigned.Items, x => x.Id == regionId);

            await SelectAndApply(cardholderId, regionId, ListOperationType.Unassign);
            await WaitUntil(() => !HasRegionMap(cardholderId, regionId));

            unassigned = await GetList(cardholderId, ListOperationType.Unassign);
            Assert.Contains(unassigned.Items, x => x.Id == regionId);
        }

        [Fact]
        public async Task Applying_a_selection_opened_for_another_list_is_refused()
        {
            var (cardholderId, regionId) = MakeCardholderAndRegion();
            var service = Resolve<WmsCardHoldersAppService>();

            // The list was opened for the card holder's credentials, not its regions.
            await InUnitOfWork(() => service.InitialiseList(new InitListDto { DeviceType = DeviceType.Credential, RecordId = cardholderId }));
            await InUnitOfWork(() => Resolve<IListAppService>().UpdateSelection(new ListSelectionDto
            {
                ListItems = new List<ListItem> { new ListItem { Id = regionId, Checked = true } }
            }));

            var ex = await Assert.ThrowsAsync<UserFriendlyException>(() => InUnitOfWork(() => service.ApplySelectedList(new ApplyListInput
            {
                Id = cardholderId,
                ListOperationType = ListOperationType.Assign,
                DeviceType = DeviceType.Region
            })));
            // The refusal carries ExceptionCode.InvalidParameter as its code.
            Assert.Equal((int)ExceptionCode.InvalidParameter, ex.Code);
            // Checked right away without polling, since a refused apply should have started no
            // work.
            Assert.False(HasRegionMap(cardholderId, regionId));
        }

        private (int CardholderId, int RegionId) MakeCardholderAndRegion()
        {
            // The random name keeps this region and card holder apart from rows of other tests in
            // the shared database.
            var name = "Test " + Guid.NewGuid().ToString("N").Substring(0, 8);
            return UsingDbContext(db =>
            {
                var region = new Region { TenantId = 1, Name = name };
                var cardholder = new CardHolder { TenantId = 1, FirstName = "Region", LastName = name };
                db.Regions.Add(region);
                db.CardHolders.Add(cardholder);
                db.SaveChanges();
                return (cardholder.Id, region.Id);
            });
        }

        private async Task SelectAndApply(int cardholderId, int regionId, ListOperationType operation)
        {
            var service = Resolve<WmsCardHoldersAppService>();
            // A card holder's regions list is opened with DeviceType.CardHolderRegion but applied
            // with DeviceType.Region. The refusal test shows that a Credential list does not pass.
            await InUnitOfWork(() => service.InitialiseList(new InitListDto { DeviceType = DeviceType.CardHolderRegion, RecordId = cardholderId }));
            await InUnitOfWork(() => Resolve<IListAppService>().UpdateSelection(new ListSelectionDto
            {
                ListItems = new List<ListItem> { new ListItem { Id = regionId, Checked = true } }
            }));
            // ApplySelectedList returns true when it accepts the selection.
            Assert.True(await InUnitOfWork(() => service.ApplySelectedList(new ApplyListInput
            {
                Id = cardholderId,
                ListOperationType = operation,
                DeviceType = DeviceType.Region
            })));
        }

        private Task<Abp.Application.Services.Dto.PagedResultDto<DeviceDto>> GetList(int cardholderId, ListOperationType operation)
        {
            var service = Resolve<WmsCardHoldersAppService>();
            // A page of 1000 keeps this test's region from being paged out by regions other tests
            // have left in the database.
            return InUnitOfWork(() => service.GetOperationList(new ListOperationInput
            {
                Id = cardholderId,
                ListOperationType = operation,
                DeviceType = DeviceType.Region,
                MaxResultCount = 1000
            }));
        }

        /// <summary>
        /// Each call opens a fresh context, so every poll sees rows committed since the last one.
        /// </summary>
        private bool HasRegionMap(int cardholderId, int regionId) =>
            UsingDbContext(db => db.RegionMaps.Any(m =>
                m.MapType == RegionMapType.CardHolder && m.PrimaryId == cardholderId && m.RegionId == regionId));

        /// <summary>The assignment is written in the background once the request's unit of work has completed.</summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            // This checks at most 100 times, 100 ms apart (about 10 s). The final assert checks
            // the condition once more, so a timeout fails the test.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(condition());
        }

        /// <summary>
        /// The unit of work is completed before returning, so the call's changes are saved before
        /// the next call reads them.
        /// </summary>
        private async Task InUnitOfWork(Func<Task> action)
        {
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                await action();
                await uow.CompleteAsync();
            }
        }

        private async Task<T> InUnitOfWork<T>(Func<Task<T>> action)
        {
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                var result = await action();
                await uow.CompleteAsync();
                return result;
            }
        }
    }
}
