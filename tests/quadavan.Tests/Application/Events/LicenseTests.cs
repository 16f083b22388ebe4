using System.Threading.Tasks;
using Abp.UI;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>The licence information (LicenseAppService): without a licence the product reports none and takes no made-up one.</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class LicenseTests : EventsTestBase
    {
        /// <summary>
        /// The machine's installation id is hashed with the product's own keys, which this build does not
        /// hold; so the information is either refused or reports the licence invalid, never valid.
        /// </summary>
        [Fact]
        public async Task Without_a_licence_the_information_reports_no_valid_licence()
        {
            LicenceInfoDto info = null;
            var refused = await Record.ExceptionAsync(async () => info = await InUnitOfWork(() => Resolve<ILicenseAppService>().GetLicenseInfo()));

            Assert.True(refused != null || info.LicenseInvalid);
        }

        [Fact]
        public async Task A_signature_that_is_no_licence_is_not_applied()
        {
            var service = Resolve<ILicenseAppService>();

            var applied = await InUnitOfWork(async () =>
            {
                try
                {
                    return await service.ApplyLicenseInfo(new ApplyLicenseDto { LicenseSignature = "not a licence" });
                }
                catch (UserFriendlyException)
                {
                    return false;
                }
            });

            Assert.False(applied);
            Assert.False(UsingDbContext(db => System.Linq.Queryable.Any(db.Devices, d => d.Type == DeviceType.License && d.Identity == "not a licence")));
        }
    }
}
