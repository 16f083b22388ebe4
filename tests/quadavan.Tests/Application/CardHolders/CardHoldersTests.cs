/*
 * Exercises the card holder app services against the shared test database, signed in as the seeded
 * tenant's admin. Each test writes its own rows directly through UsingDbContext, then calls the
 * services inside InUnitOfWork, and reads the outcome back through a fresh context. Names and raw
 * card data are made unique with GUIDs, so tests sharing one database do not see each other's
 * rows. Work the services finish in the background is polled for up to about 10 s. One test also
 * needs a RabbitMQ broker on localhost, where it listens for the device config requests the
 * service sends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Uow;
using Abp.Runtime.Validation;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.LordaVo;
using quadavan.LordaVo.ExternalAPIs;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

namespace quadavan.Tests.Application.CardHolders
{
    /// <summary>
    /// Card holders as the web client and the external API drive them: create, edit, list, delete, custom field
    /// values, the card holder maintenance settings, and the external card holder API's registration check.
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class CardHoldersTests : ApplicationTestBase
    {
        /// <summary>
        /// Resolved from the container on each use rather than kept in a field.
        /// </summary>
        private IWmsCardHoldersAppService Service => Resolve<IWmsCardHoldersAppService>();

        [Fact]
        public async Task Created_card_holder_is_read_for_edit()
        {
            // Create and the read happen in two separate units of work, so the read sees the
            // committed row. The expected "Ann" is the first name the Create helper always sets.
            var departmentId = MakeDepartment();
            var name = UniqueName();

            var id = await Create(name, departmentId);

            var edit = await InUnitOfWork(() => Service.GetCardHolderForEdit(new EntityDto(id)));
            Assert.Equal(name, edit.CardHolderDto.LastName);
            Assert.Equal("Ann", edit.CardHolderDto.FirstName);
            Assert.Equal(departmentId, edit.CardHolderDto.DepartmentId);
        }

        [Fact]
        public async Task Edited_card_holder_keeps_the_new_name()
        {
            var departmentId = MakeDepartment();
            var id = await Create(UniqueName(), departmentId);
            var newName = UniqueName();

            // The existing Id is passed with new names, and the test expects that same row to
            // carry them afterwards.
            await InUnitOfWork(() => Service.CreateOrEdit(new CreateOrEditCardHolderDto
            {
                CardHolderDto = new CardHolderEdit { Id = id, LastName = newName, FirstName = "Bea", DepartmentId = departmentId }
            }));

            // IgnoreQueryFilters reads the row regardless of any global filters the context
            // applies, because this plain context has no test session behind it.
            var stored = UsingDbContext(db => db.CardHolders.IgnoreQueryFilters().Single(c => c.Id == id));
            Assert.Equal(newName, stored.LastName);
            Assert.Equal("Bea", stored.FirstName);
        }

        [Fact]
        public async Task List_finds_the_card_holder_by_name()
        {
            var departmentId = MakeDepartment();
            var name = UniqueName();
            var id = await Create(name, departmentId);

            // Filtering on the GUID-based name leaves only this test's row, even though the
            // database holds rows from other tests. That is why exactly one item and a TotalCount
            // of 1 are expected.
            var page = await InUnitOfWork(() => Service.GetAll(new GetAllWmsCommonsInput { Filter = name }));

            var row = Assert.Single(page.Items);
            Assert.Equal(id, row.Id);
            Assert.Equal(1, page.TotalCount);
        }

        [Fact]
        public async Task Deleted_card_holder_leaves_the_list()
        {
            var name = UniqueName();
            var id = await Create(name, MakeDepartment());

            // Delete is expected to be soft: GetAll stops returning the row, but the row itself
            // stays in the table with IsDeleted set.
            await InUnitOfWork(() => Service.Delete(new EntityDto(id)));

            var page = await InUnitOfWork(() => Service.GetAll(new GetAllWmsCommonsInput { Filter = name }));
            Assert.Empty(page.Items);
            Assert.True(UsingDbContext(db => db.CardHolders.IgnoreQueryFilters().Single(c => c.Id == id).IsDeleted));
        }

        [Fact]
        public async Task Custom_field_value_is_stored_and_read_back()
        {
            // The custom field is made directly in the database, with the Text data type to match
            // the Text value given below.
            var fieldId = UsingDbContext(db =>
            {
                var field = new CustomField { TenantId = 1, CustomType = CustomDataType.Text };
                db.Set<CustomField>().Add(field);
                db.SaveChanges();
                return field.Id;
            });

            // No Id is given, so CreateOrEdit adds a new card holder. Its returned int is the new
            // Id that the read below uses.
            var id = await InUnitOfWork(() => Service.CreateOrEdit(new CreateOrEditCardHolderDto
            {
                CardHolderDto = new CardHolderEdit
                {
                    LastName = UniqueName(),
                    DepartmentId = MakeDepartment(),
                    UserDefinedDataDtos = new List<UserDefinedDataDto> { new UserDefinedDataDto { Id = fieldId, Text = "Blue" } }
                }
            }));

            var edit = await InUnitOfWork(() => Service.GetCardHolderForEdit(new EntityDto(id)));
            var value = Assert.Single(edit.CardHolderDto.UserDefinedDataDtos);
            Assert.Equal(fieldId, value.Id);
            Assert.Equal("Blue", value.Text);
        }

        [Fact]
        public async Task Maintenance_settings_are_saved_and_read_for_edit()
        {
            // the system device is the one the seed makes
            var service = Resolve<ICardholderMaintenanceAppService>();

            // No device id is passed here. The read below looks the settings up by the
            // SystemSubtype.CardholderMaintenance value cast to int.
            await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditCardholderMaintenanceDto
            {
                AutoVoid = true,
                InactivityWarningAfter = 10,
                AutoExpireAfter = 20
            }));

            var settings = await InUnitOfWork(() => service.GetCardholderMaintenanceForEdit((int)SystemSubtype.CardholderMaintenance));
            Assert.True(settings.AutoVoid);
            Assert.Equal(10, settings.InactivityWarningAfter);
            Assert.Equal(20, settings.AutoExpireAfter);
        }

        [Fact]
        public async Task External_api_refuses_a_user_without_a_registered_api_key()
        {
            // The session's admin user has no API key registered for the external API. The call is
            // therefore expected to fail with a LordavoException carrying code 401.
            var api = Resolve<ILordavoCardHoldersAppService>();

            var refused = await Assert.ThrowsAsync<LordavoException>(() =>
                InUnitOfWork(() => api.GetCardholders(new GetAllCommonsInput())));
            Assert.Equal(401, refused.Code);
        }

        [Fact]
        public async Task Card_holder_with_an_unknown_department_is_refused()
        {
            var name = UniqueName();

            // int.MaxValue is used as a department id that no Department row is expected to have.
            // Validation should reject it.
            await Assert.ThrowsAsync<AbpValidationException>(() => InUnitOfWork(() => Service.CreateOrEdit(new CreateOrEditCardHolderDto
            {
                CardHolderDto = new CardHolderEdit { LastName = name, DepartmentId = int.MaxValue }
            })));

            // Because the failed call threw before its unit of work completed, no card holder with
            // this name may have been stored.
            Assert.False(UsingDbContext(db => db.CardHolders.IgnoreQueryFilters().Any(c => c.LastName == name)));
        }

        [Fact]
        public async Task Card_holder_created_for_edit_gets_its_company_contact_and_avatar_and_takes_edited_names()
        {
            var service = Resolve<WmsCardHoldersAppService>();
            // CreateCardholder and UpdateCardholderForEdit are non-public, so they are found by
            // name through reflection and their result is cast to Task. If a method is renamed,
            // GetMethod returns null and Invoke throws a NullReferenceException.
            Task Call(string method, CardHolderForEditDto input) => (Task)typeof(WmsCardHoldersAppService)
                .GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(service, new object[] { input });
            var departmentId = MakeDepartment();
            var name = UniqueName();

            await InUnitOfWork(() => Call("CreateCardholder", new CardHolderForEditDto
            {
                CardHolderDto = new CardHolderEdit { LastName = name, FirstName = "Ann", DepartmentId = departmentId },
                CompanyName = "Acme " + name, AutoGenerate = true, Salutation = "Ms", ExpireDate = DateTime.Today.AddDays(30)
            }));

            // The created row is found by its unique last name, since the method's result is not
            // used.
            var created = UsingDbContext(db => db.CardHolders.IgnoreQueryFilters().Single(c => c.LastName == name));
            Assert.Equal("Acme " + name, created.CompanyName);
            // The company contact is expected to include the card holder's last name. This is
            // checked with Contains rather than an exact value.
            Assert.Contains(name, created.CompanyContact);
            Assert.Equal(DateTime.Today.AddDays(30), created.ExpireDate);
            // A photo blob row must exist and be linked both ways: the card holder's PhotoId
            // points to it, and its RefId points back to the card holder.
            Assert.True(UsingDbContext(db => db.BlobDatas.Any(b => b.Id == created.PhotoId && b.RefId == created.Id && b.BlobType == BlobType.Photo)));

            var newName = UniqueName();
            await InUnitOfWork(() => Call("UpdateCardholderForEdit", new CardHolderForEditDto
            {
                CardHolderDto = new CardHolderEdit { Id = created.Id, LastName = newName, FirstName = "Bea", DepartmentId = departmentId }
            }));

            var stored = UsingDbContext(db => db.CardHolders.IgnoreQueryFilters().Single(c => c.Id == created.Id));
            Assert.Equal(newName, stored.LastName);
            Assert.Equal("Bea", stored.FirstName);
        }

        [Fact]
        public async Task Access_group_with_two_controller_groups_on_one_controller_gives_a_card_one_user_number()
        {
            // One controller carries two controller access groups, and both are mapped to the same
            // user access group id. This checks that the card's user number is not handed out
            // twice.
            var (uagId, controllerId, cardholderId, credentialId) = UsingDbContext(db =>
            {
                var controller = new Device { TenantId = 1, Type = DeviceType.Controller, Name = UniqueName(), Enabled = true };
                var group = new CredentialGroup { TenantId = 1, Name = UniqueName() };
                var cardholder = new CardHolder { TenantId = 1, FirstName = "Ann", LastName = UniqueName() };
                db.Devices.Add(controller);
                db.CredentialGroups.Add(group);
                db.CardHolders.Add(cardholder);
                db.SaveChanges();
                var first = new ControllerAccessGroup { TenantId = 1, ControllerId = controller.Id, Name = UniqueName() };
                var second = new ControllerAccessGroup { TenantId = 1, ControllerId = controller.Id, Name = UniqueName() };
                var credential = new WmsCredential
                {
                    TenantId = 1, CardHolderId = cardholder.Id, CredentialGroupId = group.Id, Name = "Card",
                    RawData = Guid.NewGuid().ToString("N"), Status = CredentialStatus.Active
                };
                db.ControllerAccessGroups.AddRange(first, second);
                db.Credentials.Add(credential);
                db.SaveChanges();
                // The user access group id is derived from the card holder id so that each run
                // uses a fresh value; for card holder 42 it is 1000042. No UnifiedAccessGroup row
                // is made for it, only the two UAG map rows.
                var uag = 1000000 + cardholder.Id;
                db.MELLALIOMaps.Add(new MELLALIOMap { TenantId = 1, MapType = MELLALIOMapType.UAG, PrimaryId = uag, MELLALIOId = first.Id });
                db.MELLALIOMaps.Add(new MELLALIOMap { TenantId = 1, MapType = MELLALIOMapType.UAG, PrimaryId = uag, MELLALIOId = second.Id });
                db.SaveChanges();
                return (uag, controller.Id, cardholder.Id, credential.Id);
            });

            await InUnitOfWork(() => Resolve<WmsCardHoldersAppService>().AssignCardHolderToUAGAsync(uagId, cardholderId));

            // Both groups sit on one controller, so the credential should end up with exactly one
            // UserNumber row, on that controller.
            var numbers = UsingDbContext(db => db.UserNumbers.IgnoreQueryFilters().Where(u => u.CredentialId == credentialId).ToList());
            var number = Assert.Single(numbers);
            Assert.Equal(controllerId, number.ControllerId);
        }

        [Fact]
        public async Task Access_groups_of_a_card_holder_without_a_user_access_group_are_counted()
        {
            var cardholderId = UsingDbContext(db =>
            {
                var controller = new Device { TenantId = 1, Type = DeviceType.Controller, Name = UniqueName(), Enabled = true };
                var cardholder = new CardHolder { TenantId = 1, FirstName = "Ann", LastName = UniqueName() };
                db.Devices.Add(controller);
                db.CardHolders.Add(cardholder);
                db.SaveChanges();
                var group = new ControllerAccessGroup { TenantId = 1, ControllerId = controller.Id, Name = UniqueName() };
                db.ControllerAccessGroups.Add(group);
                db.SaveChanges();
                // This map row is added after the last SaveChanges. UsingDbContext saves it when
                // the lambda returns.
                db.MELLALIOMaps.Add(new MELLALIOMap { TenantId = 1, MapType = MELLALIOMapType.Cardholder, PrimaryId = cardholder.Id, MELLALIOId = group.Id });
                return cardholder.Id;
            });

            // The card holder has no user access group. Its direct Cardholder-type map to one
            // group should still be counted, giving 1.
            var count = await InUnitOfWork(() => Resolve<WmsCardHoldersAppService>().GetControllerAccessGroupCount(cardholderId));

            Assert.Equal(1, count);
        }

        [Fact]
        public async Task Access_group_ticked_with_a_new_user_access_group_is_assigned_to_the_card_holder()
        {
            var (uagId, groupId, cardholderId) = UsingDbContext(db =>
            {
                var controller = new Device { TenantId = 1, Type = DeviceType.Controller, Name = UniqueName(), Enabled = true };
                var uag = new UnifiedAccessGroup { TenantId = 1, Name = UniqueName() };
                var cardholder = new CardHolder { TenantId = 1, FirstName = "Ann", LastName = UniqueName() };
                db.AddRange(controller, uag, cardholder);
                db.SaveChanges();
                var group = new ControllerAccessGroup { TenantId = 1, ControllerId = controller.Id, Name = UniqueName() };
                db.ControllerAccessGroups.Add(group);
                db.SaveChanges();
                return (uag.Id, group.Id, cardholder.Id);
            });

            // The group is ticked in the list selection, and the assignment is then made within
            // the same unit of work.
            await InUnitOfWork(async () =>
            {
                await Resolve<IListAppService>().UpdateSelection(new ListSelectionDto { ListItems = new List<ListItem> { new ListItem { Id = groupId, Checked = true } } });
                await Service.UpdateAssignedAccessGroups(cardholderId, uagId);
            });

            // The map row is expected to appear later, so the database is polled 100 times at 100
            // ms, about 10 s, before the test fails.
            var assigned = false;
            for (var i = 0; i < 100 && !assigned; i++)
            {
                await Task.Delay(100);
                assigned = UsingDbContext(db => db.MELLALIOMaps.Any(m => m.MapType == MELLALIOMapType.Cardholder && m.PrimaryId == cardholderId && m.MELLALIOId == groupId));
            }
            Assert.True(assigned);
        }

        [Fact]
        public async Task Credential_list_opened_for_a_card_holder_has_its_credentials_ticked()
        {
            var (cardholderId, credentialId) = UsingDbContext(db =>
            {
                var group = new CredentialGroup { TenantId = 1, Name = UniqueName() };
                var cardholder = new CardHolder { TenantId = 1, FirstName = "Ann", LastName = UniqueName() };
                db.AddRange(group, cardholder);
                db.SaveChanges();
                var credential = new WmsCredential { TenantId = 1, CardHolderId = cardholder.Id, CredentialGroupId = group.Id, Name = "Card", RawData = Guid.NewGuid().ToString("N") };
                db.Credentials.Add(credential);
                db.SaveChanges();
                return (cardholder.Id, credential.Id);
            });

            // The credential list is opened for the card holder through RecordId. The selection
            // should then hold exactly its one credential.
            await InUnitOfWork(() => Service.InitialiseList(new InitListDto { DeviceType = DeviceType.Credential, RecordId = cardholderId }));

            Assert.Equal(new[] { credentialId }, await InUnitOfWork(() => Resolve<IListAppService>().GetSelectedList()));
        }

        [Fact]
        public async Task Access_group_list_opened_for_a_card_holder_has_its_access_group_ticked()
        {
            var (cardholderId, groupId) = UsingDbContext(db =>
            {
                var controller = new Device { TenantId = 1, Type = DeviceType.Controller, Name = UniqueName(), Enabled = true };
                var cardholder = new CardHolder { TenantId = 1, FirstName = "Ann", LastName = UniqueName() };
                db.AddRange(controller, cardholder);
                db.SaveChanges();
                var group = new ControllerAccessGroup { TenantId = 1, ControllerId = controller.Id, Name = UniqueName() };
                db.ControllerAccessGroups.Add(group);
                db.SaveChanges();
                db.MELLALIOMaps.Add(new MELLALIOMap { TenantId = 1, MapType = MELLALIOMapType.Cardholder, PrimaryId = cardholder.Id, MELLALIOId = group.Id });
                return (cardholder.Id, group.Id);
            });

            // The access group list takes the card holder as the RecordIds string rather than
            // RecordId.
            await InUnitOfWork(() => Service.InitialiseList(new InitListDto { DeviceType = DeviceType.ControllerAccessGroup, RecordIds = cardholderId.ToString() }));

            Assert.Equal(new[] { groupId }, await InUnitOfWork(() => Resolve<IListAppService>().GetSelectedList()));
        }

        [Fact]
        public async Task Card_holder_taken_out_of_its_user_access_group_is_deleted_from_the_group_controller()
        {
            // The card holder is linked to a user access group. That group maps to a controller
            // access group, and the card holds user number 5 on the same controller. Removing the
            // group link should therefore send a delete for that number.
            var (controllerId, cardholderId) = UsingDbContext(db =>
            {
                var controller = new Device { TenantId = 1, Type = DeviceType.Controller, Name = UniqueName(), Enabled = true };
                var uag = new UnifiedAccessGroup { TenantId = 1, Name = UniqueName() };
                var group = new CredentialGroup { TenantId = 1, Name = UniqueName() };
                db.AddRange(controller, uag, group);
                db.SaveChanges();
                var cardholder = new CardHolder { TenantId = 1, FirstName = "Ann", LastName = UniqueName(), UAGId = uag.Id, UAGLinked = true };
                var cag = new ControllerAccessGroup { TenantId = 1, ControllerId = controller.Id, Name = UniqueName() };
                db.AddRange(cardholder, cag);
                db.SaveChanges();
                var credential = new WmsCredential { TenantId = 1, CardHolderId = cardholder.Id, CredentialGroupId = group.Id, Name = "Card", RawData = Guid.NewGuid().ToString("N") };
                db.Credentials.Add(credential);
                db.MELLALIOMaps.Add(new MELLALIOMap { TenantId = 1, MapType = MELLALIOMapType.UAG, PrimaryId = uag.Id, MELLALIOId = cag.Id });
                db.SaveChanges();
                // Saved by UsingDbContext after the lambda returns, like the map row above.
                db.UserNumbers.Add(new UserNumber { TenantId = 1, ControllerId = controller.Id, CredentialId = credential.Id, UserNo = 5 });
                return (controller.Id, cardholder.Id);
            });
            // a queue of the test's own on the topic the config requests go to
            using var connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
            using var channel = await connection.CreateChannelAsync();
            // The exchange is declared before binding so the bind cannot fail on a missing
            // exchange. Its type and durability must match any existing declaration, or the broker
            // refuses it.
            await channel.ExchangeDeclareAsync(RmqSettings.ExchangeName.Topic, ExchangeType.Topic, durable: true);
            // An empty name makes the broker choose one. The queue is exclusive and auto-deleted,
            // so it disappears with this connection.
            var queue = await channel.QueueDeclareAsync("", durable: false, exclusive: true, autoDelete: true);
            await channel.QueueBindAsync(queue.QueueName, RmqSettings.ExchangeName.Topic, "servicedistribution.request");
            // Bridges the consumer callback, which runs on a broker thread, to the test thread
            // waiting below.
            var configs = new BlockingCollection<SendConfigMsg>();
            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.ReceivedAsync += (_, ea) =>
            {
                // Each message body is a list of configs. Only SendMultipleDeviceConfig messages
                // are collected, and all other message types are ignored.
                var msg = JsonSerializer.Deserialize<IpcMsg<List<SendConfigMsg>>>(Encoding.UTF8.GetString(ea.Body.ToArray()));
                if (msg.Header.MessageType == (int)IpcMsgType.SendMultipleDeviceConfig) msg.Body.ForEach(configs.Add);
                return Task.CompletedTask;
            };
            // Consumption starts before the update is made, so no request sent by the service can
            // be missed. autoAck removes each message as it is delivered.
            await channel.BasicConsumeAsync(queue.QueueName, autoAck: true, consumer: consumer);

            // Passing null as the user access group takes the card holder out of its group.
            await InUnitOfWork(() => Service.UpdateAssignedAccessGroups(cardholderId, null));

            // The expected uid combines the TimeSchedule device type, the controller and user
            // number 5 set up above.
            var deleteUid = UidHelper.BuildDeviceUid(DeviceType.TimeSchedule, controllerId, 5);
            SendConfigMsg config;
            // Configs for other devices are skipped until one matches the expected uid. Each wait
            // lasts at most 10 s, and the test fails if nothing arrives in time.
            do Assert.True(configs.TryTake(out config, TimeSpan.FromSeconds(10)), "no delete of the user was sent");
            while (config.DeviceUid != deleteUid);
            Assert.Equal(ConfigCommand.DeleteUser, config.ConfigCommand);
        }

        /// <summary>
        /// Every card holder made through this helper gets the first name "Ann". It returns the id
        /// that CreateOrEdit gives back.
        /// </summary>
        private Task<int> Create(string lastName, int departmentId) =>
            InUnitOfWork(() => Service.CreateOrEdit(new CreateOrEditCardHolderDto
            {
                CardHolderDto = new CardHolderEdit { LastName = lastName, FirstName = "Ann", DepartmentId = departmentId }
            }));

        /// <summary>
        /// Each department gets a unique name, and the generated Id is read only after SaveChanges.
        /// </summary>
        private int MakeDepartment() => UsingDbContext(db =>
        {
            var department = new Department { TenantId = 1, Name = UniqueName() };
            db.Departments.Add(department);
            db.SaveChanges();
            return department.Id;
        });

        /// <summary>
        /// Produces "Test " followed by the first 8 hex digits of a new GUID. That is short enough
        /// to be used as a name, yet unlikely to repeat between runs.
        /// </summary>
        private static string UniqueName() => "Test " + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The unit of work is completed only after the action succeeds. If the action throws, the
        /// unit of work is disposed without completing, so its changes are not committed; the
        /// unknown department test relies on this.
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
        /// Same as above, but the action's result is kept and returned only after the unit of work
        /// has completed.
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
