/*
 * Contract for exporting a list of cardholder view records into one FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting;

public interface ICardHoldersExcelExporter
{
    Task<FileDto> ExportToFile(List<CardHolderForViewDto> cardHolders);
}
