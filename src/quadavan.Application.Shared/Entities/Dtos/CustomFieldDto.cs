/*
 * View row for a custom field; its label list is named DtoResourceLabels, not ResourceLabelTexts
 * as on the edit input.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CustomFieldDto : EntityDto, ICustomFieldDto
    {
        public CustomDataType CustomType { get; set; }
        public IList<string> DtoResourceLabels { get; set; }
        public bool Selected { get; set; }
        public string TranslatedResText { get; set; }
    }
}
