/*
 * Carries a site's view fields, its device keys and a selection flag; ApiGetSiteForViewDto has the
 * same members.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class GetSiteForViewDto : EntityDto
    {
        public string Name { get; set; }

        public string Location { get; set; }

        public string Contact { get; set; }

        public IList<int> AssignedDeviceIds { get; set; }
        public bool Selected { get; set; }
    }
}
