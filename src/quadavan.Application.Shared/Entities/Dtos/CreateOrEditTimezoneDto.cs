/*
 * TimezoneForEditDto holds a timezone's name, optional region and segment list;
 * CreateOrEditTimezoneDto extends it with a panel, an address and a copy source key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class TimezoneForEditDto : EntityDto<Nullable<int>>, ITimezoneDto
    {
        /// <summary>
        /// A null name passes because Required is absent, but an empty one fails the minimum
        /// length.
        /// </summary>
        [StringLength(100, MinimumLength = 1)]
        public string Name { get; set; }
        
        public Nullable<int> RegionId { get; set; }
        
        public IList<TimezoneSegment> Segments { get; set; }
    }

    public class CreateOrEditTimezoneDto : TimezoneForEditDto
    {
        public Nullable<int> PanelId { get; set; }
        public Nullable<int> Address { get; set; }
        public int CopyEntityId { get; set; }
    }
}
