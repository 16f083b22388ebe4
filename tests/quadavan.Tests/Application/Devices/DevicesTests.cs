/*
 * Drives the device service through the calls its screens make: creating and editing child devices
 * of a controller, paging and filtering the list, saving and reading configuration, and refusing a
 * duplicate address. Further tests cover the control list, favourites, a controller's command
 * queue and the RAS children that a RAS line config creates. Each test makes its own controller
 * row with MakeController and child devices with Create, which wraps CreateOrEdit in a unit of
 * work and returns the new id. Some non-public methods of WmsDevicesAppService are invoked through
 * reflection on a concretely resolved instance, so their names and parameter lists must match
 * exactly. Setup rows and final checks go straight through UsingDbContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using quadavan.DeviceControls;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Devices
{
    /// <summary>
    /// Devices of a controller as the device screens drive them (doors, floors, areas, relays: create, edit,
    /// list), the control list, favourites and a controller's command queue.
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class DevicesTests : ApplicationTestBase
    {
        /// <summary>
        /// Resolved through its interface for the public calls; tests that reach non-public methods
        /// resolve the concrete WmsDevicesAppService instead.
        /// </summary>
        private IWmsDevicesAppService Service => Resolve<IWmsDevicesAppService>();

        [Fact]
        public async Task Created_door_is_listed_under_its_controller()
        {
            var controllerId = MakeController();
            var name = UniqueName();

            // Address 1 under the controller; the uid checked below is built from the same type,
            // parent and address.
            var id = await Create(DeviceType.Door, controllerId, 1, name);

            // Filtering by type and parent leaves only the door just created, since each test has
            // its own controller.
            var page = await InUnitOfWork(() => Service.GetAll(new GetWmsDevicesInput
            {
                DeviceTypeFilter = DeviceType.Door, ParentIdFilter = controllerId, MaxResultCount = 10
            }));
            var row = Assert.Single(page.Items);
            Assert.Equal(id, row.Id);
            Assert.Equal(name, row.Name);
            // The stored uid must equal what UidHelper builds for Door, this controller and
            // address 1.
            Assert.Equal(UidHelper.BuildDeviceUid(DeviceType.Door, controllerId, 1), row.DeviceUid);
        }

        [Fact]
        public async Task Edited_floor_keeps_the_new_name()
        {
            var controllerId = MakeController();
            var id = await Create(DeviceType.LiftFloor, controllerId, 2, UniqueName());
            var newName = UniqueName();

            // Passing the existing Id makes CreateOrEdit an edit. Address stays 2, so only the
            // name changes.
            await InUnitOfWork(() => Service.CreateOrEdit(new CreateOrEditDeviceDto
            {
                Id = id, Type = DeviceType.LiftFloor, ParentId = controllerId, Address = 2, Name = newName
            }));

            // Reads past the query filters so the check sees the stored row as it is.
            var stored = UsingDbContext(db => db.Devices.IgnoreQueryFilters().Single(d => d.Id == id));
            Assert.Equal(newName, stored.Name);
            Assert.Equal(2, stored.Address);
        }

        [Fact]
        public async Task Created_area_is_read_for_edit()
        {
            var controllerId = MakeController();
            var name = UniqueName();

            var id = await Create(DeviceType.Area, controllerId, 3, name);

            var edit = await InUnitOfWork(() => Service.GetDeviceForEdit(new EntityDto(id)));
            Assert.Equal(name, edit.Device.Name);
            Assert.Equal(DeviceType.Area, edit.Device.Type);
            Assert.Equal(controllerId, edit.Device.ParentId);
            // ParentType reflects the parent row, here the Controller made by MakeController.
            Assert.Equal(DeviceType.Controller, edit.ParentType);
        }

        [Fact]
        public async Task Created_relay_is_found_by_name()
        {
            var controllerId = MakeController();
            var name = UniqueName();

            var id = await Create(DeviceType.Relay, controllerId, 4, name);

            // Filter is the unique name and no parent filter is given, so the match rests on the
            // name alone.
            var page = await InUnitOfWork(() => Service.GetAll(new GetWmsDevicesInput
            {
                DeviceTypeFilter = DeviceType.Relay, Filter = name, MaxResultCount = 10
            }));
            Assert.Equal(id, Assert.Single(page.Items).Id);
        }

        [Fact]
        public async Task List_counts_all_devices_beyond_the_page()
        {
            var controllerId = MakeController();
            // Creates three relays at addresses 11, 12 and 13.
            for (var address = 11; address <= 13; address++)
            {
                await Create(DeviceType.Relay, controllerId, address, UniqueName());
            }

            // A page size of 2 returns two items, while TotalCount still counts all three matching
            // relays.
            var page = await InUnitOfWork(() => Service.GetAll(new GetWmsDevicesInput
            {
                DeviceTypeFilter = DeviceType.Relay, ParentIdFilter = controllerId, MaxResultCount = 2
            }));
            Assert.Equal(2, page.Items.Count);
            Assert.Equal(3, page.TotalCount);
        }

        [Fact]
        public async Task Saved_panel_options_are_read_back_for_edit()
        {
            var controllerId = MakeController();

            // Saves only the auto-reset section, typed AutoResetOptions, as JSON for the
            // controller.
            await InUnitOfWork(() => Service.CreateOrEditControllerConfig(new CreateOrEditControllerConfigDto
            {
                Id = controllerId, Type = DeviceType.AutoResetOptions,
                ConfigData = JsonSerializer.Serialize(new AutoResetData { AutoResetTime = 12, AlarmGroup = 3 })
            }));

            // Reading with PanelOptions returns the combined panel options, whose AutoReset part
            // must hold the 12 and 3 saved above.
            var edit = await InUnitOfWork(() => Service.GetControllerConfigForEdit(new GetConfigForEditInput
            {
                Id = controllerId, DeviceType = DeviceType.PanelOptions
            }));
            var options = Assert.IsType<AllPanelOptionsData>(edit.Device.ConfigData);
            Assert.Equal(12, options.AutoReset.AutoResetTime);
            Assert.Equal(3, options.AutoReset.AlarmGroup);
        }

        [Fact]
        public async Task Stored_panel_config_is_read_back_for_edit()
        {
            var controllerId = MakeController();
            // Default panel data is serialised once, so the exact string can be compared after the
            // round trip.
            var config = JsonSerializer.Serialize(new PanelOnboardData());
            var panelId = UsingDbContext(db =>
            {
                // The panel must be saved first because its generated id becomes the
                // DeviceConfig's DeviceId.
                var panel = new Device { TenantId = 1, Type = DeviceType.Panel, Name = UniqueName(), ParentId = controllerId, Address = 1, Enabled = true };
                db.Devices.Add(panel);
                db.SaveChanges();
                db.DeviceConfigs.Add(new DeviceConfig { TenantId = 1, DeviceId = panel.Id, ConfigData = config });
                return panel.Id;
            });

            var edit = await InUnitOfWork(() => Service.GetDeviceForEdit(new EntityDto(panelId)));

            // For a panel, ConfigData comes back as the same JSON string that was stored, not as a
            // typed object as for the DGP below.
            Assert.Equal(config, edit.Device.ConfigData);
        }

        [Fact]
        public async Task Saved_dgp_options_are_read_back_for_edit_with_the_reader_key()
        {
            var controllerId = MakeController();
            // Builds DGP JSON that differs only in the EOL resistor value and always carries one
            // reader bus with an encryption key.
            string Config(short eolResistor) => JsonSerializer.Serialize(new DgpOptionsGroupedData
            {
                DgpOptions = new DgpOptionsData { EolResistor = eolResistor },
                ReaderOptions = new List<BusConfigData> { new BusConfigData { BusId = 1, EncryptionKey = "reader-key" } }
            });
            var dgp = new CreateOrEditDeviceDto { Type = DeviceType.DGP, ParentId = controllerId, Address = 2, Name = UniqueName(), Enabled = true, ConfigData = Config(1) };
            // The returned id is kept on the same dto, so the second CreateOrEdit edits this DGP
            // instead of creating another one.
            dgp.Id = await InUnitOfWork(async () => (await Service.CreateOrEdit(dgp)).Id);
            // Only the resistor changes, from 1 to 2; the reader entry stays the same.
            dgp.ConfigData = Config(2);
            await InUnitOfWork(() => Service.CreateOrEdit(dgp));

            var edit = await InUnitOfWork(() => Service.GetDeviceForEdit(new EntityDto(dgp.Id.Value)));

            // The edit must keep the new resistor value 2 and still return the reader's key.
            var options = Assert.IsType<DgpOptionsGroupedData>(edit.Device.ConfigData);
            Assert.Equal(2, options.DgpOptions.EolResistor);
            Assert.Equal("reader-key", Assert.Single(options.ReaderOptions).EncryptionKey);
        }

        [Fact]
        public async Task Stored_ultrasync_options_without_interface_settings_are_read_for_edit_and_use_no_path()
        {
            var controllerId = MakeController();
            // Stores an empty UltraSync options record for the controller, with SubType holding
            // the option type as an int.
            UsingDbContext(db => db.DeviceConfigs.Add(new DeviceConfig
            {
                TenantId = 1, DeviceId = controllerId, SubType = (int)DeviceType.UltraSyncOption,
                ConfigData = JsonSerializer.Serialize(new UltraSyncOptionsData())
            }));

            var edit = await InUnitOfWork(() => Service.GetControllerConfigForEdit(new GetConfigForEditInput
            {
                Id = controllerId, DeviceType = DeviceType.UltraSyncOption
            }));

            // Empty options come back typed, with no interface settings.
            Assert.Null(Assert.IsType<UltraSyncOptionsData>(edit.Device.ConfigData).InterfaceSettingsData);
            var service = Resolve<WmsDevicesAppService>();
            // UsedByUltrasync is non-public, so it is found by name with instance and non-public
            // binding flags and invoked with the arguments 1 and the controller id. With no
            // interface settings stored, it must return false.
            Assert.False(await InUnitOfWork(() => (Task<bool>)typeof(WmsDevicesAppService)
                .GetMethod("UsedByUltrasync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(service, new object[] { 1, controllerId })));
        }

        [Fact]
        public async Task Devices_of_the_filtered_regions_carry_their_anti_passback_timer_name()
        {
            var controllerId = MakeController();
            var timerName = UniqueName();
            var (withTimer, withoutTimer) = UsingDbContext(db =>
            {
                // The timer is saved first so its id can be set as the panel's
                // SiteAntiPassbackTimerId.
                var timer = new Device { TenantId = 1, Type = DeviceType.Timers, Name = timerName, ParentId = controllerId, Enabled = true };
                db.Devices.Add(timer);
                db.SaveChanges();
                var panel = new Device { TenantId = 1, Type = DeviceType.Panel, Name = UniqueName(), ParentId = controllerId, Address = 1, Enabled = true, SiteAntiPassbackTimerId = timer.Id };
                // A second panel with no timer id checks that the name stays null when the id is
                // unset.
                var other = new Device { TenantId = 1, Type = DeviceType.Panel, Name = UniqueName(), ParentId = controllerId, Address = 2, Enabled = true };
                db.Devices.AddRange(panel, other);
                db.SaveChanges();
                return (panel.Id, other.Id);
            });
            var service = Resolve<WmsDevicesAppService>();

            // GetAllCommonAsync is invoked with eleven arguments in its parameter order, the
            // fourth being the ids of both panels. A wrong count or type makes Invoke throw before
            // the method runs.
            var rows = await InUnitOfWork(async () => (await (Task<IQueryable<DeviceDto>>)typeof(WmsDevicesAppService)
                .GetMethod("GetAllCommonAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(service, new object[] { null, false, false, new List<int> { withTimer, withoutTimer },
                    Resolve<IRepository<Device>>(), Resolve<IRepository<DeviceConfig>>(), null, null, 0, null, false })).ToList());

            // Only the panel that points at the timer gets the timer's name; the other stays null.
            Assert.Equal(timerName, rows.Single(r => r.Id == withTimer).SiteAntiPassbackTimerName);
            Assert.Null(rows.Single(r => r.Id == withoutTimer).SiteAntiPassbackTimerName);
        }

        [Fact]
        public async Task Unassigned_bus_addresses_of_a_zbc_module_are_those_without_a_device()
        {
            // Tenant 2 holds only this module, not the model-less controllers other tests leave.
            Session.TenantId = 2;
            UsingDbContext(db =>
            {
                // The module is saved first so the bus can take its id as ParentId.
                var module = new Device { TenantId = 2, Type = DeviceType.ZBC, Name = UniqueName(), Enabled = true };
                db.Devices.Add(module);
                db.SaveChanges();
                // One bus takes address 8 under the module.
                db.Devices.Add(new Device { TenantId = 2, Type = DeviceType.Bus, Name = UniqueName(), ParentId = module.Id, Address = 8, Enabled = true });
                return module.Id;
            });
            var service = Resolve<WmsDevicesAppService>();

            // GetAllUnassignedQuery runs with a default ListCommonInput for Bus devices, and its
            // query is turned into a list inside the unit of work.
            var rows = await InUnitOfWork(async () => (await (Task<IQueryable<UmsDeviceConfigCommon>>)typeof(WmsDevicesAppService)
                .GetMethod("GetAllUnassignedQuery", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(service, new object[] { new quadavan.Entities.Common.ListCommonInput(), DeviceType.Bus })).ToList());

            // Range(2, 30) gives 2 to 31, and times 8 gives 16, 24 and so on up to 248: thirty
            // addresses. Address 8 is absent because the bus already holds it. The results are
            // sorted before comparing, so the query's own order is not asserted.
            Assert.Equal(Enumerable.Range(2, 30).Select(i => (int?)(i * 8)), rows.Select(r => r.Address).Order());
        }

        [Fact]
        public async Task Second_door_at_the_same_address_is_refused()
        {
            var controllerId = MakeController();
            await Create(DeviceType.Door, controllerId, 5, UniqueName());

            // The second create at address 5 must throw, and the throw skips CompleteAsync inside
            // InUnitOfWork.
            await Assert.ThrowsAsync<UserFriendlyException>(() => Create(DeviceType.Door, controllerId, 5, UniqueName()));

            // Exactly one door row remains at address 5, so the refused create stored nothing.
            Assert.Equal(1, UsingDbContext(db => db.Devices.IgnoreQueryFilters()
                .Count(d => d.ParentId == controllerId && d.Type == DeviceType.Door && d.Address == 5)));
        }

        [Fact]
        public async Task Control_list_carries_the_door_with_its_commands()
        {
            var controllerId = MakeController();
            var id = await Create(DeviceType.Door, controllerId, 6, UniqueName());

            // The control list for this controller's doors holds just the one door.
            var page = await InUnitOfWork(() => Service.GetDevicesForControl(new GetWmsDevicesForControlInput
            {
                DeviceTypeFilter = DeviceType.Door, ParentIdFilter = controllerId, MaxResultCount = 10
            }));
            var row = Assert.Single(page.Items);
            Assert.Equal(id, row.Id);
            // Only that a command list is present is checked, not its content.
            Assert.NotNull(row.SupportCommands);
        }

        [Fact]
        public async Task Favourite_is_read_back_with_its_actions()
        {
            var favourites = Resolve<IFavouriteControlAppService>();
            var name = UniqueName();

            // A favourite with one Door action whose command is Unlock; CreateOrEdit returns its
            // id.
            var id = await InUnitOfWork(() => favourites.CreateOrEdit(new CreateOrEditFavouriteOldDto
            {
                Name = name,
                StoreType = DeviceType.Favorites,
                DeviceActionStoreTypes = new List<DeviceActionStoreType>
                {
                    new DeviceActionStoreType { DeviceType = DeviceType.Door, DeviceAction = new CommandAction { ControlCommand = ControlCommand.Unlock } }
                }
            }));

            var view = await InUnitOfWork(() => favourites.GetControlFavouriteForView(id));
            Assert.Equal(name, view.Name);
            var action = Assert.Single(view.DeviceActionTypes);
            Assert.Equal(ControlCommand.Unlock, action.DeviceAction.ControlCommand);
        }

        [Fact]
        public async Task Favourite_edit_given_an_ordinary_device_leaves_that_device_as_it_is()
        {
            var controllerId = MakeController();
            var name = UniqueName();
            var doorId = await Create(DeviceType.Door, controllerId, 1, name);
            // The favourites selection is cleared first, so the edit starts with nothing selected.
            await InUnitOfWork(() => Resolve<IListAppService>().ClearSelection(DeviceType.Favourites));

            // The favourite call receives the door's id as its Id. Afterwards the door must keep
            // its Door type and its name.
            await InUnitOfWork(() => Resolve<IWmsFavouriteControlAppService>().CreateOrEdit(new CreateOrEditFavouriteDto { Id = doorId, Name = UniqueName() }));

            var door = UsingDbContext(db => db.Devices.IgnoreQueryFilters().Single(d => d.Id == doorId));
            Assert.Equal(DeviceType.Door, door.Type);
            Assert.Equal(name, door.Name);
        }

        [Fact]
        public async Task Command_queue_lists_and_clears_a_controllers_requests()
        {
            var queue = Resolve<ICommandQueueAppService>();
            var controllerId = MakeController();
            // The door uid at address 7 of this controller; the queued request names it as its
            // target.
            var doorUid = UidHelper.BuildDeviceUid(DeviceType.Door, controllerId, 7);
            UsingDbContext(db =>
            {
                // The queue row is keyed by the controller's uid, built with type Controller7000,
                // parent 0 and the controller id. It carries a SendConfigMsg for the door as JSON.
                db.RequestQueues.Add(new RequestQueue
                {
                    TenantId = 1,
                    DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller7000, 0, controllerId),
                    RequestType = (short)QueueRequestType.SendCommand,
                    RequestInfo = JsonSerializer.Serialize(new SendConfigMsg { DeviceUid = doorUid, ConfigCommand = ConfigCommand.Add })
                });
                return 0;
            });

            var entries = await InUnitOfWork(() => queue.GetCommandQueueInfo(new EntityDto(controllerId)));
            var entry = Assert.Single(entries);
            Assert.Equal(doorUid, entry.DeviceUid);
            // DeviceInfo comes out as "7", the door's address from its uid.
            Assert.Equal("7", entry.DeviceInfo);

            // After clearing, the same query for the controller must return an empty list.
            await InUnitOfWork(() => queue.DeleteAllCommandQueue(new EntityDto(controllerId)));
            Assert.Empty(await InUnitOfWork(() => queue.GetCommandQueueInfo(new EntityDto(controllerId))));
        }

        [Fact]
        public async Task Nac_config_of_a_created_ras_line_stores_its_assigned_rases()
        {
            var controllerId = MakeController();
            // One assigned RAS at address 2 goes into the NAC config of the new RAS line.
            var config = new NacConfigCombinedDto
            {
                NacAssignedRases = new List<NacAssignedRasDto> { new NacAssignedRasDto { Address = 2, Name = "RAS 2", Options = 1 } }
            };

            // The RAS line sits at address 1, so the expected child RAS uid is built from the
            // controller, 1 and 2.
            await InUnitOfWork(() => Service.CreateOrEdit(new CreateOrEditDeviceDto
            {
                Type = DeviceType.RasLine, ParentId = controllerId, Address = 1, Name = UniqueName(), Enabled = true,
                ConfigData = JsonSerializer.Serialize(config)
            }));

            // Single throws unless exactly one NacAssignedRas row exists under this controller.
            var ras = UsingDbContext(db => db.Devices.IgnoreQueryFilters().Single(d => d.ParentId == controllerId && d.Type == DeviceType.NacAssignedRas));
            Assert.Equal(UidHelper.BuildDeviceUid(DeviceType.NacAssignedRas, controllerId, 1, 2), ras.DeviceUid);
            Assert.True(ras.Enabled);
        }

        /// <summary>
        /// Every child device is created enabled, and the id comes from CreateOrEdit's result.
        /// </summary>
        private Task<int> Create(DeviceType type, int controllerId, int address, string name) =>
            InUnitOfWork(async () => (await Service.CreateOrEdit(new CreateOrEditDeviceDto
            {
                Type = type, ParentId = controllerId, Address = address, Name = name, Enabled = true
            })).Id);

        /// <summary>A controller row of tenant 1, with the uid the device code builds for it.</summary>
        private int MakeController() => UsingDbContext(db =>
        {
            // Saved first because both the address and the uid below are derived from the
            // generated id.
            var controller = new Device { TenantId = 1, Type = DeviceType.Controller, Name = UniqueName(), Enabled = true };
            db.Devices.Add(controller);
            db.SaveChanges();
            // The address equals the row id. For example, id 42 gives address 42 and a uid built
            // from Controller, 0 and 42.
            controller.Address = controller.Id;
            controller.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controller.Id);
            return controller.Id;
        });

        /// <summary>
        /// Keeps 8 of the 32 hex digits, giving names of 13 characters.
        /// </summary>
        private static string UniqueName() => "Test " + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Completes the unit of work only when the action succeeds; an exception skips
        /// CompleteAsync and reaches the test.
        /// </summary>
        private async Task InUnitOfWork(Func<Task> action)
        {
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                await action();
                await uow.CompleteAsync();
            }
        }

        /// <summary>
        /// Generic form that returns the action's result after completing the unit of work.
        /// </summary>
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
