/*
 * Contract for exporting a given user's chat messages to an Excel file, returned as a FileDto.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp;
using quadavan.Chat.Dto;
using quadavan.Dto;

namespace quadavan.Chat.Exporting
{
    public interface IChatMessageListExcelExporter
    {
        Task<FileDto> ExportToFile(UserIdentifier user, List<ChatMessageExportDto> messages);
    }
}
