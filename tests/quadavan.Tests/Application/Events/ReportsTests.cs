/*
 * Saves a report template in one unit of work and lists it in another, then checks that the save
 * method is refused to a user whose one role grants only the history logs page, by asking the
 * authorization helper as a host filter would.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Authorization;
using quadavan.Authorization;
using quadavan.Entities.Dtos;
using quadavan.Reports;
using quadavan.Reports.Dtos;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>The stored report templates (ReportsAppService).</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class ReportsTests : EventsTestBase
    {
        [Fact]
        public async Task Report_template_is_stored_with_its_placeholders_and_listed()
        {
            var name = UniqueName("Weekly doors");
            var service = Resolve<ReportsAppService>();

            // The template is saved with an empty parameter list, yet the listing expects
            // FilterRegionIds and OperatorId among its parameters, so the save is expected to add
            // those placeholders itself.
            var id = await InUnitOfWork(() => service.CreateOrUpdateReportTemplate(new ReportTemplateDto
            {
                TemplateName = name, ReportType = ReportType.DeviceReport, Parameters = new List<ActionParameter>()
            }));

            // Filtering by the generated name keeps other tests' templates out, so Assert.Single
            // can hold.
            var list = await InUnitOfWork(() => service.GetAll(new GetReportTemplateInput { TemplateReportType = ReportType.DeviceReport, Filter = name }));
            var template = Assert.Single(list.Items);
            Assert.Equal(id, template.Id);
            Assert.Contains(template.Parameters, p => p.ActionParameterType == ActionParameterType.FilterRegionIds);
            Assert.Contains(template.Parameters, p => p.ActionParameterType == ActionParameterType.OperatorId);
        }

        [Fact]
        public async Task A_user_with_only_the_history_logs_page_may_not_save_a_report_template()
        {
            // Any permission the save asks for other than Pages_HistoryLogs is missing for this
            // user, which is what makes the authorization throw.
            var userId = await MakeUserWithOnly(AppPermissions.Pages_HistoryLogs);

            using (Session.Use(1, userId))
            {
                // as the web host's authorization filter checks the action
                await Assert.ThrowsAsync<AbpAuthorizationException>(() => InUnitOfWork(() => Resolve<IAuthorizationHelper>().AuthorizeAsync(
                    typeof(ReportsAppService).GetMethod(nameof(ReportsAppService.CreateOrUpdateReportTemplate)), typeof(ReportsAppService))));
            }
        }
    }
}
