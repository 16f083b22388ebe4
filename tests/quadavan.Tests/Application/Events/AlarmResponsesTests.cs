/*
 * Runs the alarm responses service in separate units of work. One test creates a response and
 * finds it again by filtering on its unique id. The other sends an empty id and expects validation
 * to refuse it before any row is stored.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.Runtime.Validation;
using quadavan.Entities;
using quadavan.Entities.Dtos;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>The operator's canned alarm responses (WmsAlarmResponsesAppService).</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class AlarmResponsesTests : EventsTestBase
    {
        [Fact]
        public async Task Response_is_created_and_listed()
        {
            var responseId = UniqueName("R");
            var service = Resolve<IWmsAlarmResponsesAppService>();

            // The id returned by CreateOrEdit is compared with the listed row's id, so the list
            // must show the row just made.
            var id = await InUnitOfWork(() => service.CreateOrEdit(new AlarmResponseEditDto { ResponseId = responseId, Text = "Guard sent to the door" }));

            var list = await InUnitOfWork(() => service.GetAll(new GetAllWmsCommonsInput { Filter = responseId }));
            var row = Assert.Single(list.Items);
            Assert.Equal(id, row.AlarmResponse.Id);
            Assert.Equal("Guard sent to the door", row.AlarmResponse.Text);
        }

        [Fact]
        public async Task Response_without_an_id_is_refused()
        {
            var service = Resolve<IWmsAlarmResponsesAppService>();

            // The empty ResponseId fails input validation with AbpValidationException, and the
            // lookup by text then confirms that no row was written.
            await Assert.ThrowsAsync<AbpValidationException>(() => InUnitOfWork(() => service.CreateOrEdit(new AlarmResponseEditDto { ResponseId = "", Text = "No id" })));
            Assert.False(UsingDbContext(db => db.AlarmResponses.Any(r => r.Text == "No id")));
        }
    }
}
