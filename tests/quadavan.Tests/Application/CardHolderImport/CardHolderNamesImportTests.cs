using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.CardHolderImport
{
    /// <summary>
    /// The card holder names import (ImportCardholderNamesFromCvs): a CSV row whose raw card data matches a
    /// stored card renames that card's holder.
    /// </summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class CardHolderNamesImportTests : ApplicationTestBase
    {
        [Fact]
        public async Task A_short_row_is_passed_over_and_the_rows_after_it_are_imported()
        {
            var rawData = Guid.NewGuid().ToString("N");
            var cardholderId = UsingDbContext(db =>
            {
                var group = new CredentialGroup { TenantId = 1, Name = "Import " + rawData.Substring(0, 8) };
                var cardholder = new CardHolder { TenantId = 1, FirstName = "Jo", LastName = "Smith" };
                db.CredentialGroups.Add(group);
                db.CardHolders.Add(cardholder);
                db.SaveChanges();
                db.Credentials.Add(new WmsCredential { TenantId = 1, CardHolderId = cardholder.Id, CredentialGroupId = group.Id, Name = "Card", RawData = rawData, Status = CredentialStatus.Active });
                return cardholder.Id;
            });

            var csv = "First name,Last name,Raw card data,Card format,Site code,Card number\nJo,Short\n" + $"Joanne,Smith,{rawData},,,\n";
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                await Resolve<WmsCardHoldersAppService>().ImportCardholderNamesFromCvs(new ImportNamesInput { CsvB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(csv)) });
                await uow.CompleteAsync();
            }

            string firstName = null;
            for (var i = 0; i < 100 && firstName != "Joanne"; i++)
            {
                await Task.Delay(100);
                firstName = UsingDbContext(db => db.CardHolders.Where(c => c.Id == cardholderId).Select(c => c.FirstName).Single());
            }
            Assert.Equal("Joanne", firstName);
        }

        [Fact]
        public async Task A_row_matched_by_raw_card_data_renames_the_card_holder()
        {
            var rawData = Guid.NewGuid().ToString("N");
            var cardholderId = UsingDbContext(db =>
            {
                var group = new CredentialGroup { TenantId = 1, Name = "Import " + rawData.Substring(0, 8) };
                var cardholder = new CardHolder { TenantId = 1, FirstName = "Jo", LastName = "Smith" };
                db.CredentialGroups.Add(group);
                db.CardHolders.Add(cardholder);
                db.SaveChanges();
                db.Credentials.Add(new WmsCredential
                {
                    TenantId = 1,
                    CardHolderId = cardholder.Id,
                    CredentialGroupId = group.Id,
                    Name = "Card",
                    RawData = rawData,
                    Status = CredentialStatus.Active
                });
                return cardholder.Id;
            });

            var csv = "First name,Last name,Raw card data,Card format,Site code,Card number\n" +
                      $"Joanne,Smith,{rawData},,,\n";
            var service = Resolve<WmsCardHoldersAppService>();
            using (var uow = Resolve<IUnitOfWorkManager>().Begin())
            {
                await service.ImportCardholderNamesFromCvs(new ImportNamesInput { CsvB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(csv)) });
                await uow.CompleteAsync();
            }

            // The rows are imported in the background.
            string firstName = null;
            for (var i = 0; i < 100 && firstName != "Joanne"; i++)
            {
                await Task.Delay(100);
                firstName = UsingDbContext(db => db.CardHolders.Where(c => c.Id == cardholderId).Select(c => c.FirstName).Single());
            }

            Assert.Equal("Joanne", firstName);
        }
    }
}
