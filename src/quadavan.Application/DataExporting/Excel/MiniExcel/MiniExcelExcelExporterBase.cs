using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Abp;
using Abp.Dependency;
using MiniExcelLibs;
using quadavan.Dto;
using quadavan.Storage;

namespace quadavan.DataExporting.Excel.MiniExcel
{
    /// <summary>
    /// Base of the Excel exporters (Entities/Exporting): L() reads the product's localization
    /// source, and CreateExcelPackageAsync writes the rows as one .xlsx sheet into the temp file
    /// cache and returns the FileDto whose token fetches it.
    /// </summary>
    public abstract class MiniExcelExcelExporterBase : AbpServiceBase, ITransientDependency
    {
        private readonly ITempFileCacheManager _tempFileCacheManager;

        protected MiniExcelExcelExporterBase(ITempFileCacheManager tempFileCacheManager)
        {
            _tempFileCacheManager = tempFileCacheManager;
            LocalizationSourceName = quadavanConsts.LocalizationSourceName;
        }

        /// <summary>
        /// Each dictionary is one row; its keys, in the order of the first row, are the column titles.
        /// </summary>
        protected async Task<FileDto> CreateExcelPackageAsync(string fileName, List<Dictionary<string, object>> items)
        {
            var file = new FileDto(fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");

            using (var stream = new MemoryStream())
            {
                await stream.SaveAsAsync(items, excelType: ExcelType.XLSX);
                _tempFileCacheManager.SetFile(file.FileToken, stream.ToArray());
            }

            return file;
        }
    }
}
