/*
 * Bundles a nullable tenant id, the Guid of a stored binary object and the identifier of the
 * importing user.
 */
using System;
using Abp;

namespace quadavan.DataImporting.Excel
{
    public class ImportFromExcelJobArgs
    {
        public int? TenantId { get; set; }

        public Guid BinaryObjectId { get; set; }

        public UserIdentifier ExcelImporter { get; set; }
    }
}
