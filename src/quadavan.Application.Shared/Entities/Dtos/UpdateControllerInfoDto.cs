/*
 * Sets the name and optional site of a controller identified by its id.
 */
using Abp.Application.Services.Dto;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class UpdateControllerInfoDto
    {
        public int ControllerId { get; set; }
        
        public string Name { get; set; }

        /// <summary>
        /// This is nullable, so a request can leave the site unset.
        /// </summary>
        public int? SiteId { get; set; }
    }
}
