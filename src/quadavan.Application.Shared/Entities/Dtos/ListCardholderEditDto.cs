/*
 * Card holder fields for list editing, with a SyncDepartmentUag flag like the one on
 * BulkEditCardHoldersDto.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class ListCardholderEditDto : EntityDto
    {
        public string LastName { get; set; }

        public string FirstName { get; set; }

        public string Email { get; set; }

        public int DepartmentId { get; set; }

        public string EmployeeId { get; set; }

        public bool SyncDepartmentUag { get; set; }
    }
}
