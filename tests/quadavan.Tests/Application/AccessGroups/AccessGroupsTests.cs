/*
 * Each test makes its records through an app service, or straight into the database with
 * UsingDbContext where that is simpler, and then reads them back through the same service's list,
 * view or search. Every service call runs in its own completed unit of work, so a create is
 * finished before the next call reads. NewName gives each test names no other row carries, which
 * lets a name filter return only that test's records and lets Assert.Single hold on a database
 * other tests also write to. The assignment tests tick items through IListAppService, apply the
 * selection in a later unit of work, and then poll the CustomMaps table for the new mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.UI;
using quadavan.Core.Shared.Enums;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.Entities.Common;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.AccessGroups
{
    /// <summary>
    /// The access pages as the web client drives them: controller access groups (CAGs), unified access
    /// groups (UAGs), departments, custom fields, credential groups and credentials, each made through
    /// its app service and then found in that service's list.
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class AccessGroupsTests : ApplicationTestBase
    {
        [Fact]
        public async Task Controller_access_group_is_listed_with_its_door_group()
        {
            var name = NewName();
            var controller = MakeController(name);

            var service = Resolve<IWmsCAGsAppService>();
            // The id CreateOrEdit returns is compared below with the Id of the one row the name
            // filter lists.
            var id = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditMELLALIODto
            {
                ControllerId = controller.Id, Name = name, DoorGroupNo = 3
            }));
            // Filter is the unique name, so only this test's group can match and Assert.Single
            // holds.
            var list = await InUnitOfWork(() => service.GetAll(new GetControllerCommonsInput { Filter = name, MaxResultCount = 100 }));

            var row = Assert.Single(list.Items);
            Assert.Equal(id, row.Id);
            Assert.Equal(3, row.DoorGroupNo);
        }

        [Fact]
        public async Task Controller_access_group_view_carries_its_group_numbers()
        {
            var name = NewName();
            var controller = MakeController(name);
            var service = Resolve<IWmsCAGsAppService>();
            var id = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditMELLALIODto
            {
                ControllerId = controller.Id, Name = name, DoorGroupNo = 3, FloorGroupNo = 2
            }));

            // The view is read in its own unit of work, after the create has completed.
            var view = await InUnitOfWork(() => service.GetMELLALIOForView(id));

            Assert.Equal(3, view.DoorGroupNo);
            Assert.Equal(2, view.FloorGroupNo);
        }

        [Fact]
        public async Task Door_group_search_skips_a_group_saved_without_doors()
        {
            var name = NewName();
            var controller = MakeController(name);
            var service = Resolve<IDoorGroupsAppService>();
            // The door group is saved with only a controller and a name, so it has no doors
            // assigned.
            await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditDoorGroupDto { ControllerId = controller.Id, Name = name }));

            // The search asks for door 1 on timezone 1 on the same controller, which the empty
            // group must not match.
            var matched = await InUnitOfWork(() => service.FindMatchedDoorGroups(new GetMatchedDoorGroupInput
            {
                ControllerId = controller.Id, AssignedDoors = new List<AssignedItemTimzone> { new AssignedItemTimzone { ItemNo = 1, Timezone = 1 } }
            }));

            Assert.Empty(matched);
        }

        [Fact]
        public async Task A_second_access_group_with_the_same_groups_on_a_controller_is_refused()
        {
            var name = NewName();
            var controller = MakeController(name);
            var service = Resolve<IWmsCAGsAppService>();
            // The duplicate below changes only the name and keeps DoorGroupNo 2 and AlarmGroupNo 1
            // on the same controller.
            var input = new CreateOrEditMELLALIODto { ControllerId = controller.Id, Name = name, DoorGroupNo = 2, AlarmGroupNo = 1 };
            await InUnitOfWork(() => service.CreateOrEdit(input));

            // The refused call throws inside its action, so its unit of work is never completed.
            await Assert.ThrowsAsync<UserFriendlyException>(() => InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditMELLALIODto
            {
                ControllerId = controller.Id, Name = name + "b", DoorGroupNo = 2, AlarmGroupNo = 1
            })));
            // Counted straight from the database: exactly one group, the first, exists for this
            // controller after the refusal.
            Assert.Equal(1, UsingDbContext(db => db.ControllerAccessGroups.Count(x => x.ControllerId == controller.Id)));
        }

        [Fact]
        public async Task New_controller_access_group_is_audited_under_its_own_uid()
        {
            var name = NewName();
            var controller = MakeController(name);
            // Cast to the concrete class because the audit record is read from its private state.
            var service = (WmsCAGsAppService)Resolve<IWmsCAGsAppService>();

            var id = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditMELLALIODto { ControllerId = controller.Id, Name = name, DoorGroupNo = 4 }));

            // The field is private to quadavanCommonAppServiceBase, so it is looked up on that
            // type; GetField on the derived type would not return a base class's private field.
            var audit = (UmsAuditInfo)typeof(quadavanCommonAppServiceBase)
                .GetField("_umsAuditInfo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(service);
            // The access group's uid is built with the controller's id as its parent, where
            // MakeController builds the controller's own uid with parent 0.
            Assert.Equal(UidHelper.BuildDeviceUid(DeviceType.AccessGroup, controller.Id, id), audit.EventUid);
        }

        [Fact]
        public async Task Unified_access_group_is_listed_with_its_access_groups()
        {
            var name = NewName();
            var controller = MakeController(name);
            // The CAG has only FloorGroupNo set, which is enough for it to be assigned to a UAG.
            var cagId = await InUnitOfWork(() => Resolve<IWmsCAGsAppService>().CreateOrEdit(new CreateOrEditMELLALIODto
            {
                ControllerId = controller.Id, Name = name, FloorGroupNo = 1
            }));

            var service = Resolve<IWmsUAGsAppService>();
            var id = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditUAGDto
            {
                Name = name, Description = "lobby", AssignedCAGs = new List<Abp.Application.Services.Dto.EntityDto> { new(cagId) }
            }));
            var list = await InUnitOfWork(() => service.GetAll(new GetAllWmsCommonsInput { Filter = name }));
            // CreateOrEdit returns a nullable id here, hence id.Value for the view.
            var view = await InUnitOfWork(() => service.GetUAGForView(id.Value));

            // The list row wraps the group in UAG, and the view lists the single assigned CAG.
            Assert.Equal(id, Assert.Single(list.Items).UAG.Id);
            Assert.Equal(cagId, Assert.Single(view.AssignedCAGs).Id);
        }

        [Fact]
        public async Task Department_is_listed_by_its_name()
        {
            var name = NewName();
            var service = Resolve<IWmsDepartmentsAppService>();

            var id = await InUnitOfWork(() => service.CreateOrEdit(new DepartmentEditDto { Name = name, Notes = "night shift" }));
            // The filter is lower-cased while the stored name starts with "Acc", so the department
            // is found only if the match ignores case.
            var list = await InUnitOfWork(() => service.GetAll(new GetAllWmsCommonsInput { Filter = name.ToLower() }));

            var row = Assert.Single(list.Items);
            Assert.Equal(id, row.Department.Id);
            Assert.Equal("night shift", row.Department.Notes);
        }

        [Fact]
        public async Task Custom_field_is_listed_by_its_label()
        {
            var label = NewName();
            var service = Resolve<ICustomFieldsAppService>();

            // The label is the field's single ResourceLabelTexts entry, which is what the filter
            // below is matched against.
            var id = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditCustomFieldDto
            {
                CustomType = CustomDataType.Text, ResourceLabelTexts = new List<string> { label }
            }));
            var list = await InUnitOfWork(() => service.GetAll(new GetAllWmsCommonsInput { Filter = label }));

            Assert.Equal(id, Assert.Single(list.Items).Id);
        }

        [Fact]
        public async Task Department_ticked_in_a_custom_fields_list_is_assigned_to_it()
        {
            var service = Resolve<CustomFieldsAppService>();
            var fieldId = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditCustomFieldDto
            {
                CustomType = CustomDataType.Text, ResourceLabelTexts = new List<string> { NewName() }
            }));
            var departmentId = await InUnitOfWork(() => Resolve<IWmsDepartmentsAppService>().CreateOrEdit(new DepartmentEditDto { Name = NewName() }));

            // InitialiseList opens the department list for this field, and UpdateSelection then
            // ticks the department; the lambda returns 0 only because InUnitOfWork needs a result.
            await InUnitOfWork(async () =>
            {
                await service.InitialiseList(new InitListDto { DeviceType = DeviceType.Department, RecordId = fieldId });
                await Resolve<IListAppService>().UpdateSelection(new ListSelectionDto { ListItems = new List<ListItem> { new ListItem { Id = departmentId, Checked = true } } });
                return 0;
            });
            // Applied in a later unit of work, so the ticked selection has been completed before
            // it is read.
            await InUnitOfWork(() => service.ApplySelectedList(new ApplyListInput { Id = fieldId, ListOperationType = ListOperationType.Assign }));

            // Seen from the field's side, the mapping has type UserCustomField, with the
            // department as PrimaryId and the field as ItemId.
            Assert.True(await Eventually(() => UsingDbContext(db => db.CustomMaps.Any(m =>
                m.MapType == MappingType.UserCustomField && m.PrimaryId == departmentId && m.ItemId == fieldId))));
        }

        [Fact]
        public async Task Custom_field_without_labels_is_assigned_to_a_department()
        {
            // The field is written straight to the database with no label texts, which
            // CreateOrEdit would otherwise have been given.
            var fieldId = UsingDbContext(db =>
            {
                var field = new CustomField { TenantId = 1, CustomType = CustomDataType.Text };
                db.CustomFields.Add(field);
                db.SaveChanges();
                return field.Id;
            });
            var service = Resolve<WmsDepartmentsAppService>();
            var departmentId = await InUnitOfWork(() => service.CreateOrEdit(new DepartmentEditDto { Name = NewName() }));

            await InUnitOfWork(async () =>
            {
                // Clearing the custom field selection first leaves this field as the only ticked
                // one when it is applied.
                await Resolve<IListAppService>().ClearSelection(DeviceType.CustomFields);
                await Resolve<IListAppService>().UpdateSelection(new ListSelectionDto { ListItems = new List<ListItem> { new ListItem { Id = fieldId, Checked = true } } });
                return 0;
            });
            await InUnitOfWork(() => service.ApplySelectedList(new ApplyListInput { Id = departmentId, ListOperationType = ListOperationType.Assign }));

            // Seen from the department's side, the mapping type is CardHolderDepartment, with the
            // same PrimaryId and ItemId as in the test above.
            Assert.True(await Eventually(() => UsingDbContext(db => db.CustomMaps.Any(m =>
                m.MapType == MappingType.CardHolderDepartment && m.PrimaryId == departmentId && m.ItemId == fieldId))));
        }

        [Fact]
        public async Task Credential_group_is_listed_by_its_name()
        {
            var name = NewName();
            // Resolved as the concrete class rather than an interface, unlike most services here.
            var service = Resolve<WmsCredentialGroupsAppService>();

            var id = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditCredGroupDto
            {
                Name = name, Type = ControllerCredentialType.CardOnly, Technology = (int)CardTechnology.RawData, Notes = "visitors"
            }));
            var list = await InUnitOfWork(() => service.GetAll(new GetAllWmsCommonsInput { Filter = name }));

            Assert.Equal(id, Assert.Single(list.Items).Id);
        }

        [Fact]
        public async Task Credential_is_listed_with_its_group()
        {
            var name = NewName();
            // The group is inserted directly for tenant 1 and shares the test's name with the
            // credential made below.
            var groupId = UsingDbContext(db =>
            {
                var group = new CredentialGroup { TenantId = 1, Name = name, Type = ControllerCredentialType.CardOnly, Technology = (int)CardTechnology.RawData };
                db.CredentialGroups.Add(group);
                db.SaveChanges();
                return group.Id;
            });

            var service = Resolve<IWmsCredentialsAppService>();
            // RawData ends in the group id, so it differs for each group, e.g. "1.2.3.4.5.6.42"
            // for group 42.
            var id = await InUnitOfWork(() => service.CreateOrEdit(new CreateOrEditCredentialDto
            {
                Name = name, CredentialGroupId = groupId, Status = CredentialStatus.Active,
                RawData = $"1.2.3.4.5.6.{groupId}"
            }));
            // The new credential is expected under NotAssigned, and the name filter keeps other
            // credentials out.
            var list = await InUnitOfWork(() => service.GetAll(new GetWmsCredentialsInput
            {
                Filter = name, Assignment = CredentialAssignment.NotAssigned
            }));

            var row = Assert.Single(list.Items);
            Assert.Equal(id, row.Id);
            // CredGroupName equals name because the group was given the same name as the
            // credential.
            Assert.Equal(name, row.CredGroupName);
        }

        /// <summary>A name that ends in a letter: a number at the end of a list filter also matches ids and group numbers.</summary>
        private static string NewName() => "Acc " + Guid.NewGuid().ToString("N").Substring(0, 8) + "x";

        /// <summary>An enrolled controller, as enrolment leaves it.</summary>
        private Device MakeController(string name)
        {
            return UsingDbContext(db =>
            {
                // Next address after the highest one in use, e.g. 7 gives 8; the cast to int?
                // makes an empty table give null and so address 1 instead of throwing.
                var address = (db.Devices.Max(d => (int?)d.Address) ?? 0) + 1;
                var device = new Device
                {
                    TenantId = 1, Type = DeviceType.Controller, Name = name, Address = address,
                    Identity = Guid.NewGuid().ToString("N").Substring(0, 12), Enabled = true
                };
                db.Devices.Add(device);
                // The first save assigns device.Id, which the uid is built from, so the uid needs
                // a second save.
                db.SaveChanges();
                device.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, device.Id);
                db.SaveChanges();
                return device;
            });
        }

        /// <summary>Waits up to ten seconds for work the app service left running in the background.</summary>
        private static async Task<bool> Eventually(Func<bool> done)
        {
            // Checks up to 100 times, 100 ms apart, and stops at the first success; e.g. success
            // on the third check costs two delays.
            for (var i = 0; i < 100 && !done(); i++)
            {
                await Task.Delay(100);
            }
            // One more check after the loop, so a result that arrives during the last delay still
            // counts.
            return done();
        }

        private async Task<T> InUnitOfWork<T>(Func<Task<T>> action)
        {
            // Each call gets its own unit of work; if the action throws, CompleteAsync is skipped
            // and the unit of work is disposed without being completed.
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                var result = await action();
                await uow.CompleteAsync();
                return result;
            }
        }
    }
}
