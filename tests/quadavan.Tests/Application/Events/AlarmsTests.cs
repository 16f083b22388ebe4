using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.UI;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>The alarm list and its counts (WmsAlarmsAppService), over alarms the alarm service stored.</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class AlarmsTests : EventsTestBase
    {
        [Fact]
        public async Task Unacknowledged_alarm_is_listed_with_its_current_transaction_and_counted()
        {
            var description = UniqueName("Door forced");
            // The header's AlarmIndex is 2, so the listing must show transaction 2 (its
            // description, priority 3), not "earlier" with priority 5.
            var headerId = UsingDbContext(db =>
            {
                var header = new AlarmHeader
                {
                    TenantId = 1, AlarmState = AlarmState.UnAcked, CreationTime = DateTime.UtcNow,
                    AlarmUid = UidHelper.BuildDeviceUid(DeviceType.Door, 1, 7), AlarmIndex = 2
                };
                db.AlarmHeaders.Add(header);
                db.SaveChanges();
                db.AlarmTransactions.Add(new AlarmTransaction { AlarmHeaderId = header.Id, AlarmIndex = 1, CreationTime = DateTime.UtcNow, AlarmDescription = "earlier", Priority = 5 });
                db.AlarmTransactions.Add(new AlarmTransaction { AlarmHeaderId = header.Id, AlarmIndex = 2, CreationTime = DateTime.UtcNow, AlarmDescription = description, Priority = 3 });
                return header.Id;
            });
            var service = Resolve<IWmsAlarmsAppService>();

            // The shared database can hold other unacknowledged alarms, hence the large page and
            // Single with a predicate on this header's Id.
            var list = await InUnitOfWork(() => service.GetAll(new GetAlarmsInput { AlarmState = AlarmState.UnAcked, MaxResultCount = 1000 }));
            var row = Assert.Single(list.Items, x => x.Id == headerId);
            Assert.Equal(description, row.AlarmDescription);
            Assert.Equal(3, row.Priority);

            var counts = await InUnitOfWork(() => service.GetAlarmCounts());
            // At least one, because alarms from other tests are counted too.
            Assert.True(counts.UnacknowledgedCount >= 1);
        }

        [Fact]
        public async Task Opening_an_alarm_that_does_not_exist_is_refused()
        {
            var service = Resolve<IWmsAlarmsAppService>();

            // int.MaxValue stands for an Id that no row in the test database reaches.
            await Assert.ThrowsAsync<UserFriendlyException>(() => InUnitOfWork(() => service.GetAlarmForEdit(new EntityDto(int.MaxValue))));
        }
    }
}
