/*
 * Contract that turns either audit log rows or entity change rows into an Excel file, returned as
 * a FileDto.
 */
using Abp.Dependency;
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;

namespace quadavan.Auditing.Exporting
{
    public interface IAuditLogListExcelExporter
    {
        Task<FileDto> ExportToFile(List<AuditLogListDto> auditLogListDtos);
        
        Task<FileDto> ExportToFile(List<EntityChangeListDto> entityChangeListDtos);
    }
}
