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
        public async Task A_row_matched_by_raw_card_data_renames_the_card_holder()
        {
            Assert.Equal("Joanne", await FirstNameAfterImporting(rawData => $"Joanne,Smith,{rawData},,,\n"));
        }

        [Fact]
        public async Task A_short_row_is_passed_over_and_the_rows_after_it_are_imported()
        {
            Assert.Equal("Joanne", await FirstNameAfterImporting(rawData => $"Jo,Short\nJoanne,Smith,{rawData},,,\n"));
        }

        /// <summary>
        /// Stores the card holder "Jo Smith" with a card of new raw data, imports the header and the rows made from
        /// that raw data, and gives the holder's first name once the background import has renamed it (or after 10 s).
        /// </summary>
        private async Task<string> FirstNameAfterImporting(Func<string, string> rows)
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

            var csv = "First name,Last name,Raw card data,Card format,Site code,Card number\n" + rows(rawData);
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

            return firstName;
        }
    }
}
