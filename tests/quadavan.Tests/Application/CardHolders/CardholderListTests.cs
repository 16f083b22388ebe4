/*
 * Exercises the card holder service against the database: soft deletion, the datatable list with
 * its custom field text, and last-name suggestions. Each test makes its own card holder through
 * Create, which first stores a fresh department row and then calls CreateOrEdit inside a unit of
 * work, taking the result as the new id. Service calls go through InUnitOfWork, while setup rows
 * and final checks use UsingDbContext on the context directly. Names carry a random suffix so that
 * searches match only this test's rows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.CardHolders
{
    /// <summary>The card holder datatable list (GetCardholderListAsync) and DeleteCardholderAsync.</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class CardholderListTests : ApplicationTestBase
    {
        /// <summary>
        /// Resolved anew on each access, so every call site asks the container for the service
        /// instead of holding one instance.
        /// </summary>
        private WmsCardHoldersAppService Service => Resolve<WmsCardHoldersAppService>();

        [Fact]
        public async Task DeleteCardholderAsync_soft_deletes_the_card_holder()
        {
            var id = await Create(UniqueName());

            // The delete runs in its own unit of work, so its change is completed before the
            // context below reads it.
            await InUnitOfWork(() => Service.DeleteCardholderAsync(new EntityDto(id)));

            // Soft-deleted rows are hidden by the default query filters, so they are bypassed to
            // find the row and read its IsDeleted flag.
            Assert.True(UsingDbContext(db => db.CardHolders.IgnoreQueryFilters().Single(c => c.Id == id).IsDeleted));
        }

        [Fact]
        public async Task A_card_holder_with_a_user_number_on_a_controller_is_listed()
        {
            var name = UniqueName();
            var id = await Create(name);
            // Builds the rows the list joins through: a controller and credential group, then an
            // access group and a credential for the card holder, then a map and a user number, and
            // last a dated custom field.
            UsingDbContext(db =>
            {
                // Identity takes the first 12 of the 32 hex digits of a fresh Guid, so each
                // controller gets a different value.
                var controller = new Device { TenantId = 1, Type = DeviceType.Controller, Name = name, Identity = Guid.NewGuid().ToString("N").Substring(0, 12), Enabled = true };
                var group = new CredentialGroup { TenantId = 1, Name = name, Type = ControllerCredentialType.CardOnly };
                db.Devices.Add(controller);
                db.Set<CredentialGroup>().Add(group);
                // Saved here so the controller and group have ids for the access group and
                // credential built next.
                db.SaveChanges();
                var accessGroup = new ControllerAccessGroup { TenantId = 1, ControllerId = controller.Id, Name = name };
                var credential = new WmsCredential { TenantId = 1, CardHolderId = id, CredentialGroupId = group.Id, Name = name };
                db.ControllerAccessGroups.Add(accessGroup);
                db.Credentials.Add(credential);
                // The access group and credential ids are needed by the map and the user number
                // rows that follow.
                db.SaveChanges();
                db.MELLALIOMaps.Add(new MELLALIOMap { TenantId = 1, MapType = MELLALIOMapType.Cardholder, PrimaryId = id, MELLALIOId = accessGroup.Id });
                db.UserNumbers.Add(new UserNumber { TenantId = 1, ControllerId = controller.Id, CredentialId = credential.Id, UserNo = 7 });
                // ResourceLabels is a JSON array, and its "Hired" entry is the label that appears
                // in CustomFieldsInfo below.
                var hired = new CustomField { TenantId = 1, CustomType = CustomDataType.Date, ResourceLabels = "[\"Hired\"]" };
                db.CustomFields.Add(hired);
                // The custom field needs its generated id before the CustomMap can point at it.
                db.SaveChanges();
                db.CustomMaps.Add(new CustomMap { TenantId = 1, MapType = MappingType.Cardholder, PrimaryId = id, ItemId = hired.Id, DateTime1 = new DateTime(2020, 5, 4) });
                db.SaveChanges();
                // The returned value is unused.
                return 0;
            });

            // Draw is echoed back untouched, and the unique last name used as SearchQuery narrows
            // the page to this card holder.
            var result = await InUnitOfWork(() => Service.GetCardholderListAsync(new DatatableResult { Draw = 3, SearchQuery = name, MaxResultCount = 10 }));

            Assert.Equal(3, result.Draw);
            var row = Assert.Single(result.Data);
            Assert.Equal(id, row.Id);
            Assert.Equal(name, row.LastName);
            // The expected text is a leading space, the label, a colon and a space, then the
            // mapped DateTime1 value in the current culture's default DateTime format.
            Assert.Equal($" Hired: {new DateTime(2020, 5, 4)}", row.CustomFieldsInfo);
        }

        [Fact]
        public async Task SuggestCardholders_finds_the_card_holder_by_a_prefix_of_the_last_name()
        {
            var name = UniqueName();
            var id = await Create(name);

            // UniqueName gives 13 characters, "Test " plus 8 hex digits, so the first 11 keep
            // "Test " and 6 of the digits: a true prefix of this name that other tests' names
            // rarely share.
            var result = await InUnitOfWork(() => Service.SuggestCardholders(new SuggestCardholdersInput { SearchText = name.Substring(0, 11) }));

            Assert.Contains(result, c => c.Id == id && c.LastName == name);
        }

        /// <summary>
        /// Each card holder gets a fresh department, and CreateOrEdit's result is taken as the new
        /// id.
        /// </summary>
        private Task<int> Create(string lastName) =>
            InUnitOfWork(() => Service.CreateOrEdit(new CreateOrEditCardHolderDto
            {
                CardHolderDto = new CardHolderEdit { LastName = lastName, FirstName = "Ann", DepartmentId = MakeDepartment() }
            }));

        /// <summary>
        /// Saves at once so the generated department id can be returned.
        /// </summary>
        private int MakeDepartment() => UsingDbContext(db =>
        {
            var department = new Department { TenantId = 1, Name = UniqueName() };
            db.Departments.Add(department);
            db.SaveChanges();
            return department.Id;
        });

        /// <summary>
        /// The N format gives 32 hex digits, and 8 of them are kept.
        /// </summary>
        private static string UniqueName() => "Test " + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Begins a unit of work, awaits the action and then completes the unit of work. If the
        /// action throws, CompleteAsync is skipped and the exception reaches the test.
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
        /// Same as above, but hands back the action's result once the unit of work has completed.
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
