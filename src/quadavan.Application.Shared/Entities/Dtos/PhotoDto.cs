/*
 * A photo for an entity Id, given as a required Base64Data string.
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
}
