using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// One label text per entry in ResourceLabelTexts; CopyEntityId names the field to copy from.
    /// </summary>
    public class CreateOrEditCustomFieldDto : EntityDto<int?>
    {
        [Required]
        public CustomDataType CustomType { get; set; }
        public virtual IList<string> ResourceLabelTexts { get; set; }
        public int CopyEntityId { get; set; }
    }
}
