/*
 * Base64 payload holders keyed by entity id. PhotoDto requires its data, while BlobDto does not.
 */
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class PhotoDto : EntityDto
    {
        [Required]
        public string Base64Data { get; set; }
    }

    public class BlobDto : EntityDto
    {
        public string Base64Data { get; set; }
    }
}
