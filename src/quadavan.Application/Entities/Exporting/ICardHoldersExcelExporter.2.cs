/*
 * Declares one asynchronous contract that turns a list of cardholder view rows into a single
 * FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Dto;
using quadavan.Entities.Dtos;

namespace quadavan.Entities.Exporting
{
    public interface ICardHoldersExcelExporter
    {
        Task<FileDto> ExportToFile(List<CardHolderForViewDto> cardHolders);
    }
}
