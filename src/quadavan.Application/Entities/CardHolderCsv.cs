using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities.Dtos;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>The encoding a CSV file is written in, by name; no name gives UTF-8.</summary>
    public static class EncodingExtensions
    {
        static EncodingExtensions()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static Encoding GetEncoding(string encodingName)
        {
            return string.IsNullOrWhiteSpace(encodingName) ? Encoding.UTF8 : Encoding.GetEncoding(encodingName);
        }
    }

    /// <summary>One CSV cell: characters the encoding cannot write become '?', and a value holding the
    /// separator, a quote or a line break is quoted with its quotes doubled.</summary>
    public static class CsvLine
    {
        public static string Escape(string value, Encoding encoding, string separator)
        {
            value = encoding.GetString(encoding.GetBytes(value ?? string.Empty));
            var quote = value.Contains('"') || value.Contains('\r') || value.Contains('\n')
                        || (!string.IsNullOrEmpty(separator) && value.Contains(separator));
            return quote ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }
    }

    /// <summary>
    /// The card holder CSV text: a header row and one row per card holder. A column whose values are
    /// null (not asked for) is left out; the custom field cells, already joined, follow under their labels.
    /// </summary>
    public static class CardHolderCsvUtil
    {
        public static Task<string> BuildAsync(List<CardHolderCsvRowDto> rows, List<string> customFieldLabels, string encodingName, string separator)
        {
            var encoding = EncodingExtensions.GetEncoding(encodingName);
            separator = separator == "\\t" ? "\t" : separator;

            var columns = new List<(string Header, Func<CardHolderCsvRowDto, string> Value)>
            {
                ("Last Name", r => r.LastName),
                ("First Name", r => r.FirstName),
                ("Email", r => r.Email),
                ("Employee ID", r => r.EmployeeId),
                ("Department", r => r.DepartmentName),
                ("UAG", r => r.UagName)
            }.Where(c => rows.Any(r => c.Value(r) != null)).ToList();

            var hasCustomFields = customFieldLabels.Count > 0 && rows.Any(r => r.CustomFields != null);
            var text = new StringBuilder();

            var header = columns.Select(c => CsvLine.Escape(c.Header, encoding, separator));
            if (hasCustomFields)
            {
                header = header.Concat(customFieldLabels.Select(l => CsvLine.Escape(l, encoding, separator)));
            }
            text.Append(string.Join(separator, header)).Append("\r\n");

            foreach (var row in rows)
            {
                var cells = columns.Select(c => CsvLine.Escape(c.Value(row), encoding, separator));
                if (hasCustomFields)
                {
                    cells = cells.Append(row.CustomFields ?? string.Empty);
                }
                text.Append(string.Join(separator, cells)).Append("\r\n");
            }

            return Task.FromResult(text.ToString());
        }
    }

    public static class AllowedSortingExtensions
    {
        /// <summary>Sorts by a dynamic sorting text ("Name desc, Id") whose columns must all be allowed.</summary>
        public static IQueryable<T> OrderBy<T>(this IQueryable<T> source, string sorting, IReadOnlyCollection<string> allowedSorting)
        {
            foreach (var part in sorting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var column = part.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
                if (!allowedSorting.Contains(column, StringComparer.OrdinalIgnoreCase))
                {
                    throw new UserFriendlyException($"Sorting by {column} is not allowed.");
                }
            }

            return DynamicQueryableExtensions.OrderBy(source, sorting);
        }
    }

    public partial class WmsCardHoldersAppService
    {
        /// <summary>The first labels of the card holder custom fields that are no blobs, the export's value columns.</summary>
        private async Task<List<string>> GetCustomFieldLabelsAsync()
        {
            return (await _customFieldRepository.GetAll()
                    .Where(x => x.ItemType == (int)CustomDataType.CardHolder && x.CustomType != CustomDataType.Blob)
                    .Select(x => x.ResourceLabels)
                    .ToListAsync())
                .Select(x => JsonSerializer.Deserialize<List<string>>(x)?.FirstOrDefault())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
        }
    }
}
