/*
 * Shows a relay with its event number, its optional timezone number and name, and two flags; it
 * shares IRelayDto with CreateOrEditRelayDto.
 */
using System;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class RelayForViewDto : UmsDeviceCommonDto, IRelayDto
    {
        public int EventNo { get; set; }

        public Nullable<int> TimezoneNo { get; set; }
        public string TzName { get; set; }


        public bool InactiveDuringTimezone { get; set; }

        public bool Inverted { get; set; }


    }
}
