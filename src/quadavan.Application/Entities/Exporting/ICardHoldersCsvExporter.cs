/*
 * Contract for writing cardholder CSV rows to one FileDto, with the export input passed in
 * alongside the rows.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting;

public interface ICardHoldersCsvExporter
{
    Task<FileDto> ExportToFile(List<CardHolderCsvRowDto> rows, ExportCardHoldersToCsvInput input);
}
