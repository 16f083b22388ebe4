/*
 * Holds one cardholder's editable fields: a nullable Id, names, email, department, optional UAGId
 * and UAGLinked values, custom data entries and an image string. No member has a validation
 * attribute, so annotation checks limit none of them.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class ApiCardHolderEdit : EntityDto<int?>
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string Email { get; set; }
        public int DepartmentId { get; set; }
        public string EmployeeId { get; set; }
        public virtual PersonType PersonType { get; set; }
        public int? UAGId { get; set; }
        public bool? UAGLinked { get; set; }
        public IList<UserDefinedDataDto> UserDefinedDataDtos { get; set; }
        public string Base64Image { get; set; }
    }
}
