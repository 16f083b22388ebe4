/*
 * Create or edit payload for an API entry: identity, name, API type, an optional region and a
 * nullable enabled flag.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditApiDto : EntityDto
    {
        public string Identity { get; set; }
        public string Name { get; set; }
        public ApiType ApiType { get; set; }

        public int? RegionId { get; set; }

        public bool? Enabled { get; set; }
    }
}
