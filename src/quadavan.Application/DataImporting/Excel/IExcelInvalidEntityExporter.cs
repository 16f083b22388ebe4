/*
 * Declares a transient exporter that writes a list of DTOs to a file and returns it,
 * asynchronously, as a FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Dependency;
using quadavan.Dto;

namespace quadavan.DataImporting.Excel
{
    public interface IExcelInvalidEntityExporter<TEntityDto> : ITransientDependency
    {
        Task<FileDto> ExportToFile(List<TEntityDto> entities);
    }
}
