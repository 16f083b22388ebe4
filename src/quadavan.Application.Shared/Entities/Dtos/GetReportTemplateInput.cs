/*
 * Template query that inherits the 500-row default, with a non-nullable report type.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class GetReportTemplateInput : GetAllWmsCommonsInput
    {
        public ReportType TemplateReportType { get; set; }
    }
}
