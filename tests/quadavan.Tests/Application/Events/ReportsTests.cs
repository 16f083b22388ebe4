using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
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

            var id = await InUnitOfWork(() => service.CreateOrUpdateReportTemplate(new ReportTemplateDto
            {
                TemplateName = name, ReportType = ReportType.DeviceReport, Parameters = new List<ActionParameter>()
            }));

            var list = await InUnitOfWork(() => service.GetAll(new GetReportTemplateInput { TemplateReportType = ReportType.DeviceReport, Filter = name }));
            var template = Assert.Single(list.Items);
            Assert.Equal(id, template.Id);
            Assert.Contains(template.Parameters, p => p.ActionParameterType == ActionParameterType.FilterRegionIds);
            Assert.Contains(template.Parameters, p => p.ActionParameterType == ActionParameterType.OperatorId);
        }
    }
}
