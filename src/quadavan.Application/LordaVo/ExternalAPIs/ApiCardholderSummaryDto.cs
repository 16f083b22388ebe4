/*
 * Data shape for one cardholder as returned to external API callers: the inherited entity id with
 * name, contact, department and employee details, custom-field text and an optional last-modified
 * stamp.
 */
using Abp.Application.Services.Dto;
using Microsoft.EntityFrameworkCore.Diagnostics;
using System;
using quadavan.Entities;
using quadavan.Entities.Dtos;

namespace quadavan.LordaVo.ExternalAPIs
{
    public class ApiCardholderSummaryDto : EntityDto
    {
        public string? LastName { get; set; }

        public string? FirstName { get; set; }

        public string? Email { get; set; }

        public string DepartmentName { get; set; }
        public string EmployeeId { get; set; }
        public string CustomFieldsInfo { get; set; }
        public DateTime? LastModified { get; set; }
    }
}
