/*
 * UAGForViewDto shows a UAG with its MELLALIOForViewDto assignments, optional region and selection
 * flag; UAGSummary flattens one row into UAG, controller and assigned names.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class UAGForViewDto : EntityDto, IUAGDto
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public IList<MELLALIOForViewDto> AssignedCAGs { get; set; }

        public bool Selected { get; set; }
        /// <summary>
        /// Nullable, as in UAGEditDto.
        /// </summary>
        public Nullable<int> RegionId { get; set; }



    }


    public class UAGSummary
    {
        public string UagName { get; set; }
        public string ControllerName { get; set; }
        public string AssignedMellalioName { get; set; }

    }


}
