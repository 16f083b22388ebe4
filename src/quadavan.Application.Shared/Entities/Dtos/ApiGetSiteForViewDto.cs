/*
 * Carries a site's view fields for API output, with the same members as GetSiteForViewDto.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class ApiGetSiteForViewDto : EntityDto
    {
        public string Name { get; set; }

        public string Location { get; set; }

        public string Contact { get; set; }

        /// <summary>
        /// Holds device keys only, not device objects.
        /// </summary>
        public IList<int> AssignedDeviceIds { get; set; }
        public bool Selected { get; set; }

    }
}
