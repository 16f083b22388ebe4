/*
 * Read-side relay row built on UmsDeviceCommonDto, adding TzName next to the nullable TimezoneNo
 * it belongs with.
 */
using Abp.Application.Services.Dto;
using quadavan.Entities;

namespace quadavan.Entities.Dtos
{
    public class RelayForViewDto : UmsDeviceCommonDto, IRelayDto
    {
        public int EventNo { get; set; }
        public int? TimezoneNo { get; set; }

        public string TzName { get; set; }

        public bool InactiveDuringTimezone { get; set; }

        public bool Inverted { get; set; }
    }
}
