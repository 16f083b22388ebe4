/*
 * Makes two independent checks. A history log seeded directly must be found through the history
 * service by a controller id filter. Operator dashboard settings written through the dashboard
 * service must be read back unchanged in a later unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>The event history (HistoryLogsAppService) and the operator's dashboard settings (DashboardAppService).</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class HistoryLogsTests : EventsTestBase
    {
        [Fact]
        public async Task History_of_a_controller_is_listed()
        {
            // A random controller id of at least one million makes it unlikely that another test's
            // logs match the filter.
            var controllerId = new Random().Next(1_000_000, int.MaxValue);
            var deviceName = UniqueName("Reader");
            UsingDbContext(db =>
            {
                db.HistoryLogs.Add(new HistoryLog
                {
                    TenantId = 1, CreationTime = DateTime.UtcNow, ControllerId = controllerId, DeviceType = DeviceType.Door,
                    EventCode = (int)EventCode.DoorForced, DeviceName = deviceName, EventDescription = "Door forced"
                });
                return 0;
            });
            var service = Resolve<IHistoryLogsAppService>();

            var logs = await InUnitOfWork(() => service.GetAll(new GetAllHistoryLogsInput
            {
                Filters = new List<ActionParameter> { new ActionParameter { ActionParameterType = ActionParameterType.ControllerId, Value = controllerId.ToString() } },
                MaxResultCount = 100
            }, true));

            var log = Assert.Single(logs.Items).HistoryLog;
            Assert.Equal(deviceName, log.DeviceName);
            // EventText is expected to be the enum name of the stored event code, not the stored
            // description.
            Assert.Equal(nameof(EventCode.DoorForced), log.EventText);
        }

        [Fact]
        public async Task Operator_dashboard_settings_are_kept()
        {
            var service = Resolve<IDashboardAppService>();
            // A random snooze from 1 to 59 (Next's upper bound is exclusive) shows that the value
            // read back comes from this write, not from an earlier one.
            var snooze = new Random().Next(1, 60);

            await InUnitOfWork(() => service.SetOperatorSettings(new OperatorSetttingsDto { AlarmSnoozeTimeout = snooze, HideQuickStartGuide = true }));

            var settings = await InUnitOfWork(() => service.GetOperatorSettings());
            Assert.Equal(snooze, settings.AlarmSnoozeTimeout);
            Assert.True(settings.HideQuickStartGuide);
        }
    }
}
