/*
 * Carries a nullable tenant id and an exception message as text.
 */
using System;

namespace quadavan.DataImporting.Excel
{
    public class ImportFromExcelDto
    {
        public int? TenantId { get; set; }

        public string Exception { get; set; }
    }
}
