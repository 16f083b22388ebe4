/*
 * Checks the CSV card holder import. The test stores a department, then imports a two-row CSV,
 * sent base64-encoded, with that department as the default. It then polls the database until the
 * first row's card holder has a department. Last, it checks that holder's email and department,
 * and that the row without an email made no card holder.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Xunit;

namespace quadavan.Tests.Application.CardHolderImport
{
    /// <summary>
    /// The card holder data import (ImportCardholderDataFromCvs): a complete row makes a card holder, a row
    /// without an email makes none.
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class CardHolderDataImportTests : ApplicationTestBase
    {
        [Fact]
        public async Task A_complete_row_is_imported_and_a_row_without_email_is_not()
        {
            // The random surname marks this test's rows, so lookups don't match card holders left
            // by other tests in the shared database.
            var surname = "Import" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var departmentId = UsingDbContext(db =>
            {
                var department = new Department { TenantId = 1, Name = "Dept " + surname };
                db.Departments.Add(department);
                db.SaveChanges();
                return department.Id;
            });

            // Bob's email column is empty (",,"), which is the case that must produce no card
            // holder.
            var csv = "First Name,Surname,Email,Employee ID\n" +
                      $"Ada,{surname},ada.{surname}@example.com,E1\n" +
                      $"Bob,{surname},,E2\n";
            var service = Resolve<WmsCardHoldersAppService>();
            // The import call and its completion run inside one unit of work, as a request would.
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                await service.ImportCardholderDataFromCvs(new ImportCardholderDataInput
                {
                    CsvB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(csv)),
                    DefaultDepartmentId = departmentId
                });
                await uow.CompleteAsync();
            }

            // The rows are imported in the background; a card holder is stored first and then given its
            // department and region.
            CardHolder ada = null;
            // This polls at most 100 times, 100 ms apart (about 10 s). If time runs out, ada may
            // be null or have no department, and the asserts below fail.
            for (var i = 0; i < 100 && ada?.DepartmentId == null; i++)
            {
                await Task.Delay(100);
                ada = UsingDbContext(db => db.CardHolders.FirstOrDefault(c => c.LastName == surname && c.FirstName == "Ada"));
            }

            Assert.NotNull(ada);
            Assert.Equal($"ada.{surname}@example.com", ada.Email);
            Assert.Equal(departmentId, ada.DepartmentId);
            // Bob is checked only once Ada's row is complete, so the background import has had
            // time to reach the second row.
            Assert.False(UsingDbContext(db => db.CardHolders.Any(c => c.LastName == surname && c.FirstName == "Bob")));
        }
    }
}
