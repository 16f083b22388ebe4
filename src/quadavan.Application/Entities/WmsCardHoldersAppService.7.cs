/*
 * Builds the card holder export: ExportCardHoldersToCsv takes the filtered list, fills each item's
 * custom-field text from one joined query, trims columns only when fields are requested, then
 * passes the list to the exporter.
 */
using quadavan.Authorization;
using quadavan.Entities.Dtos;
using System.Linq.Dynamic.Core;
using Abp.Application.Services.Dto;
using System.Linq.Expressions;
using quadavan.Authorization.Users;
using Microsoft.EntityFrameworkCore;
using Abp.Domain.Repositories;
using quadavan.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    public partial class WmsCardHoldersAppService : quadavanMELLALIOAppServiceBase<DeviceDto>, IWmsCardHoldersAppService
    {
        private async Task FillCustomFieldsForExportAsync(List<CardHolderForViewDto> items)
        {
            // With an empty list the query is skipped entirely.
            if (items.Count == 0)
                return;

            var ids = items.Select(x => x.Id).ToList();

            // One query for all ids joins map rows to their field definitions, so the loop below
            // makes no database calls.
            var cardHolderCustomValues = await (
                from m in _customMapRepository.GetAll()
                join cf in _customFieldRepository.GetAll() on m.ItemId equals cf.Id
                where m.MapType == CustomMapType.CardHolder && ids.Contains(m.PrimaryId)
                select new
                {
                    m.PrimaryId,
                    cf.CustomType,
                    m.Text,
                    m.Number,
                    m.DateTime1,
                    m.DateTime2
                }
            ).ToListAsync();

            foreach (var item in items)
            {
                // Formatted values that are null or empty are dropped, so the join leaves no blank
                // segments, e.g. "A", "", "B" becomes "A;B".
                var values = cardHolderCustomValues
                    .Where(x => x.PrimaryId == item.Id)
                    .Select(x => FormatCustomFieldValue(x.CustomType, x.Text, x.Number, x.DateTime1, x.DateTime2))
                    .Where(v => !string.IsNullOrEmpty(v));

                item.CustomFieldsInfo = string.Join(";", values);
            }
        }

        public async Task<FileDto> ExportCardHoldersToCsv(ExportCardHoldersToCsvInput input)
        {
            var filteredCardHolders = await GetFilteredCardHolders(input);
            var csvData = filteredCardHolders.Cast<CardHolderForViewDto>().ToList();

            // Runs before sanitizing so the custom-field text already exists when columns are
            // filtered.
            await FillCustomFieldsForExportAsync(csvData);

            // A null or empty Fields list leaves every column in the export.
            if (input.Fields != null && input.Fields.Any())
            {
                csvData = SanitizeFieldsForExport(csvData, input.Fields);
            }

            return _cardHolderListExcelExporter.ExportToFile(csvData);
        }
    }
}
