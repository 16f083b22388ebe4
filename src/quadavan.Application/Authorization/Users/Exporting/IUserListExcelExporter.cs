/*
 * Contract for exporting user list rows to an Excel file that holds only the selected columns.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using quadavan.Authorization.Users.Dto;
using quadavan.Dto;

namespace quadavan.Authorization.Users.Exporting
{
    public interface IUserListExcelExporter
    {
        Task<FileDto> ExportToFile(List<UserListDto> userListDtos, List<string> selectedColumns);
    }
}
