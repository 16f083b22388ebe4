/*
 * Tests the automation editor's services: creating and listing automations, adding event and time
 * triggers, adding email actions, and the selection-based batch deletes. Each test builds its own
 * automation through MakeAutomation and its own devices through MakeDevice, with unique names so
 * filters match only its rows. A batch delete works from the list selection: the selection for a
 * type is cleared, the wanted ids are marked checked with UpdateSelection, and then
 * DeleteSelectedItems is called. Because that delete finishes in the background, the tests poll
 * the database for up to about 20 seconds before asserting.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Runtime.Validation;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>
    /// An automation with its trigger and action (WmsAutomationsAppService, WmsAutomationTriggersAppService,
    /// WmsAutomationActionsAppService), as the automation editor builds one.
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class AutomationsTests : EventsTestBase
    {
        [Fact]
        public async Task Automation_is_created_and_listed()
        {
            var name = UniqueName("Lock down");

            // CreateOrEdit without an id creates the automation and returns its new id.
            var id = await InUnitOfWork(() => Resolve<IWmsAutomationsAppService>().CreateOrEdit(new CreateOrEditAutomationDto { Name = name, Enabled = true }));

            // Filtering by the unique name leaves only this automation.
            var list = await InUnitOfWork(() => Resolve<IWmsAutomationsAppService>().GetAll(new GetAllWmsCommonsInput { Filter = name }));
            var row = Assert.Single(list.Items);
            Assert.Equal(id, row.Id);
            Assert.Equal(name, row.Name);
        }

        [Fact]
        public async Task Event_trigger_is_added_and_listed_for_its_automation()
        {
            var automationId = await MakeAutomation();
            var door = MakeDevice(DeviceType.Door, UniqueName("Door"));
            var service = Resolve<IWmsAutomationTriggersAppService>();

            var triggerId = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditAutomationTriggerDto
            {
                AutomationId = automationId, TriggerType = TriggerType.EventTrigger, EventCode = EventCode.DoorForced, DeviceUid = door.DeviceUid
            }));

            var list = await InUnitOfWork(() => service.GetAll(new GetAutomationTrigger { AutomationId = automationId, TriggerType = TriggerType.EventTrigger, MaxResultCount = 1000 }));
            var row = Assert.Single(list.Items, x => x.Id == triggerId);
            Assert.Equal(EventCode.DoorForced, row.EventCode);
            Assert.Equal(door.DeviceUid, row.DeviceUid);
            // A trigger read back from storage is not flagged as a new entry.
            Assert.False(row.IsNewEntry);
        }

        [Fact]
        public async Task Event_trigger_is_listed_under_an_empty_filter()
        {
            var automationId = await MakeAutomation();
            var door = MakeDevice(DeviceType.Door, UniqueName("Door"), address: 999999);
            // EntityEntry.Context reaches the DbContext from the Add result, so the region is
            // saved in one expression.
            UsingDbContext(db => db.Regions.Add(new Region { TenantId = 1, Name = UniqueName("Lobby") }).Context.SaveChanges());
            var service = Resolve<IWmsAutomationTriggersAppService>();
            var triggerId = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditAutomationTriggerDto
            {
                AutomationId = automationId, TriggerType = TriggerType.EventTrigger, EventCode = EventCode.DoorForced, DeviceUid = door.DeviceUid
            }));

            // Filter is passed as an empty string instead of being left null, and it must not hide
            // the trigger.
            var list = await InUnitOfWork(() => service.GetAll(new GetAutomationTrigger { AutomationId = automationId, TriggerType = TriggerType.EventTrigger, Filter = "", MaxResultCount = 1000 }));

            Assert.Contains(list.Items, x => x.Id == triggerId);
        }

        [Fact]
        public async Task Weekly_trigger_without_days_is_refused()
        {
            var automationId = await MakeAutomation();
            var service = Resolve<IWmsAutomationTriggersAppService>();

            // A weekly repeat with SpecificDaysOfWeek 0 names no day, so validation throws before
            // anything is stored.
            await Assert.ThrowsAsync<AbpValidationException>(() => InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditAutomationTriggerDto
            {
                AutomationId = automationId, TriggerType = TriggerType.Time, RepeatType = RepeatType.Weekly, SpecificDaysOfWeek = 0
            })));
            // No trigger row for this automation may exist after the refused call.
            Assert.False(UsingDbContext(db => db.AutomationTriggers.Any(t => t.AutomationId == automationId)));
        }

        [Fact]
        public async Task Email_action_is_added_and_listed_with_its_recipient()
        {
            var automationId = await MakeAutomation();
            var service = Resolve<IWmsAutomationActionsAppService>();

            var actionId = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditAutomationActionDto
            {
                AutomationId = automationId, ControlCommand = ControlCommand.SendEmail, Email = "guard@example.com"
            }));

            // Actions are listed with the same GetAutomationTrigger input, keyed by AutomationId.
            var list = await InUnitOfWork(() => service.GetAll(new GetAutomationTrigger { AutomationId = automationId, MaxResultCount = 1000 }));
            var row = Assert.Single(list.Items);
            Assert.Equal(actionId, row.Id);
            Assert.Equal(ControlCommand.SendEmail, row.ControlCommand);
            Assert.Equal("guard@example.com", row.Email);
        }

        [Fact]
        public async Task Selected_action_is_removed_by_the_batch_delete()
        {
            var automationId = await MakeAutomation();
            var service = Resolve<IWmsAutomationActionsAppService>();
            var actionId = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditAutomationActionDto
            {
                AutomationId = automationId, ControlCommand = ControlCommand.SendEmail, Email = "guard@example.com"
            }));
            var list = Resolve<IListAppService>();
            // The selection for DeviceType.Unknown is cleared before only the new action is marked
            // as checked.
            await InUnitOfWork(() => list.ClearSelection(DeviceType.Unknown));
            await InUnitOfWork(() => list.UpdateSelection(new ListSelectionDto { ListItems = new List<ListItem> { new ListItem { Id = actionId, Checked = true } } }));

            await InUnitOfWork(() => service.DeleteSelectedItems());

            // The delete runs in the background once the request's unit of work has completed.
            for (var i = 0; i < 100 && !IsDeleted(actionId); i++)
            {
                await Task.Delay(200);
            }
            // After up to 100 polls of 200 ms, about 20 seconds in all, the action must be
            // soft-deleted.
            Assert.True(IsDeleted(actionId));
        }

        [Fact]
        public async Task Batch_delete_removes_every_trigger_of_the_selected_automation()
        {
            var automationId = await MakeAutomation();
            // Adds two event triggers, each on its own new door.
            await AddDoorTriggers(automationId, 2);
            var list = Resolve<IListAppService>();
            await InUnitOfWork(() => list.ClearSelection(DeviceType.Automation));
            // Only the automation is selected, and its triggers must be deleted with it.
            await InUnitOfWork(() => list.UpdateSelection(new ListSelectionDto { ListItems = new List<ListItem> { new ListItem { Id = automationId, Checked = true } } }));

            await InUnitOfWork(() => Resolve<IWmsAutomationsAppService>().DeleteSelectedItems());

            // The delete runs in the background once the request's unit of work has completed.
            for (var i = 0; i < 100 && LiveTriggers(automationId) > 0; i++)
            {
                await Task.Delay(200);
            }
            // Zero live triggers means both were soft-deleted within the roughly 20 seconds of
            // polling.
            Assert.Equal(0, LiveTriggers(automationId));
        }

        [Fact]
        public async Task Select_all_of_scheduled_triggers_with_a_filter_gives_the_selection_count()
        {
            var automationId = await MakeAutomation();
            var service = Resolve<IWmsAutomationTriggersAppService>();
            // Clears the trigger selection so the returned count reflects only this SelectAll.
            await InUnitOfWork(() => Resolve<IListAppService>().ClearSelection(DeviceType.AutomationTrigger));

            // The filter is a fresh unique name that matches no scheduled trigger, so the count
            // must be 0.
            var count = await InUnitOfWork(() => service.SelectAll(new GetAutomationTrigger
            {
                AutomationId = automationId, TriggerType = TriggerType.ScheduledTrigger, Filter = UniqueName("Lobby")
            }));

            Assert.Equal(0, count);
        }

        /// <summary>
        /// Adds the given number of DoorForced event triggers, each on a new door with a unique
        /// name.
        /// </summary>
        private async Task AddDoorTriggers(int automationId, int count)
        {
            for (var i = 0; i < count; i++)
            {
                var door = MakeDevice(DeviceType.Door, UniqueName("Door"));
                await InUnitOfWork(() => Resolve<IWmsAutomationTriggersAppService>().CreateOrEdit(new CreateOrEditAutomationTriggerDto
                {
                    AutomationId = automationId, TriggerType = TriggerType.EventTrigger, EventCode = EventCode.DoorForced, DeviceUid = door.DeviceUid
                }));
            }
        }

        /// <summary>
        /// Counts triggers not yet soft-deleted, bypassing the filters that would hide deleted
        /// rows.
        /// </summary>
        private int LiveTriggers(int automationId) =>
            UsingDbContext(db => db.AutomationTriggers.IgnoreQueryFilters().Count(t => t.AutomationId == automationId && !t.IsDeleted));

        /// <summary>
        /// Single throws if the row is gone altogether, so this returns true only for a soft
        /// delete.
        /// </summary>
        private bool IsDeleted(int actionId) =>
            UsingDbContext(db => db.AutomationActions.IgnoreQueryFilters().Single(a => a.Id == actionId).IsDeleted);

        /// <summary>
        /// Creates an enabled automation with a unique name and returns its id.
        /// </summary>
        private Task<int> MakeAutomation() =>
            InUnitOfWork(() => Resolve<IWmsAutomationsAppService>().CreateOrEdit(new CreateOrEditAutomationDto { Name = UniqueName("Automation"), Enabled = true }));
    }
}
