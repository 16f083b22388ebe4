/*
 * Declares a transient reader that turns the raw bytes of an Excel file into a list of DTOs of the
 * chosen type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Dependency;

namespace quadavan.DataImporting.Excel
{
    public interface IExcelDataReader<TEntityDto> : ITransientDependency
    {
        Task<List<TEntityDto>> GetEntitiesFromExcel(byte[] fileBytes);
    }
}
