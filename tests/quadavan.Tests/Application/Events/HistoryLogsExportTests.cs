/*
 * Exports one history log to a spreadsheet through the exporter, then fetches the file bytes from
 * the temporary file cache by the returned token. It reads them back with MiniExcel, using the
 * first row as headers. The checks look for values anywhere in the single data row, so column
 * order and header names are not tied down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MiniExcelLibs;
using quadavan.Entities.Dtos;
using quadavan.Entities.Exporting;
using quadavan.ServiceCore.Shared;
using quadavan.Storage;
using Xunit;

namespace quadavan.Tests.Application.Events
{
    /// <summary>The Excel export of history logs (HistoryLogsExcelExporter): one sheet row per log, fetched by the file's token.</summary>
    [Collection(ApplicationDatabaseCollection.Name)]
    public class HistoryLogsExportTests : EventsTestBase
    {
        [Fact]
        public async Task History_logs_are_written_to_a_sheet()
        {
            var deviceName = UniqueName("Reader");
            var logs = new List<GetHistoryLogForViewDto>
            {
                new GetHistoryLogForViewDto { HistoryLog = new HistoryLogDto
                {
                    CreationTime = new DateTime(2026, 3, 5, 10, 0, 0, DateTimeKind.Utc), DeviceType = DeviceType.Door,
                    DeviceName = deviceName, DeviceAddress = 4, EventDescription = "Door forced"
                } }
            };

            var file = await InUnitOfWork(() => Resolve<IHistoryLogsExcelExporter>().ExportToFile(logs));

            Assert.Equal("HistoryLogs.xlsx", file.FileName);
            var content = Resolve<ITempFileCacheManager>().GetFile(file.FileToken);
            // With useHeaderRow, each data row becomes a dictionary keyed by header text, and only
            // its values are compared.
            var rows = new MemoryStream(content).Query(useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
            var row = Assert.Single(rows);
            Assert.Contains(deviceName, row.Values);
            // The creation time is expected as a day/month/year string, not as a DateTime value.
            Assert.Contains("05/03/2026", row.Values);
            Assert.Contains("Door forced", row.Values);
        }
    }
}
