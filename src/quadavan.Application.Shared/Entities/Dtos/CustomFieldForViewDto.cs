/*
 * Defines two custom field views. The internal one implements ICustomFieldDto and adds resource
 * labels, a Selected flag and type text. The API one keeps only the type and the translated text.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    #region web.host data structures

    public class CustomFieldDto : EntityDto, ICustomFieldDto
    {
        public CustomDataType CustomType { get; set; }

        public IList<string> DtoResourceLabels { get; set; }
        
        public bool Selected {get;set;}

        public string TranslatedResText {get;set;}

        /// <summary>
        /// TypeId has the same CustomDataType type as CustomType; TypeText sits beside it as a
        /// string.
        /// </summary>
        public CustomDataType TypeId { get; set; }
        public string TypeText { get; set; }
    }

    #endregion

    #region Api web.host data structures

    public class ApiCustomFieldDto : EntityDto
    {
        public CustomDataType CustomType { get; set; }

        public string TranslatedResText {get;set;}
    }

    #endregion
}
