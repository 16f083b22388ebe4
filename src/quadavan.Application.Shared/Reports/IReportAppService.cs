/*
 * Contract for reports: list, save, fetch and delete report templates, and generate reports either
 * as a run that returns a bool or as an Excel FileDto, with or without sending them.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using quadavan.Dto;
using quadavan.Entities.Dtos;
using quadavan.Reports.Dtos;
using System.Threading.Tasks;

namespace quadavan.Reports
{
    public interface IReportAppService : IApplicationService, ITransientDependency
    {
        Task<ReportTemplatesDto> GetAllReportTemplates();

        /// <summary>
        /// The generate methods take a ReportDto, while the AndSend variants take a
        /// ReportTemplateDto.
        /// </summary>
        Task<bool> GenerateReport(ReportDto input);

        Task<bool> GenerateAndSendReport(ReportTemplateDto input);

        Task<FileDto> GenerateExcelReport(ReportDto input);

        Task<bool> GenerateAndSendExcelReport(ReportTemplateDto input);

        Task<PagedResultDto<ReportTemplateDto>> GetAll(GetReportTemplateInput input);

        /// <summary>
        /// One method both creates and updates a template and returns an int.
        /// </summary>
        Task<int> CreateOrUpdateReportTemplate(ReportTemplateDto input);

        Task DeleteReportTemplate(EntityDto input);

        Task<ReportTemplateDto> GetReportTemplateInfo(EntityDto input);
    }
}
