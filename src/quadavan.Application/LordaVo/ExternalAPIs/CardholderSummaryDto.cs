/*
 * Carries a cardholder's id, names, email, department name and employee id as a flat summary.
 */
using Abp.Application.Services.Dto;

namespace quadavan.LordaVo.ExternalAPIs
{
    public class CardholderSummaryDto : EntityDto
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string Email { get; set; }
        public string DepartmentName { get; set; }
        public string EmployeeId { get; set; }
    }
}
