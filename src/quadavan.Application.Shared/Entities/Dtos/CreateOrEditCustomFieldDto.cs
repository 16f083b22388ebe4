/*
 * Input for creating or editing a custom field: a required data type, a list of label texts and a
 * CopyEntityId.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    #region web.host data structure

    public class CreateOrEditCustomFieldDto : EntityDto<int?>
    {
        [Required]
        public CustomDataType CustomType { get; set; }

        public virtual IList<string> ResourceLabelTexts { get; set; }

        /// <summary>
        /// CopyEntityId is a plain int, so it is zero when not sent.
        /// </summary>
        public int CopyEntityId { get; set; }
    }
    #endregion
}
