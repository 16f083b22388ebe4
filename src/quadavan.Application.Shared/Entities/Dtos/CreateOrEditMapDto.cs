/*
 * Carries a map's name and optional region, plus a copy source key that is 0 when omitted.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditMapDto : EntityDto<Nullable<int>>
    {

        public string Name { get; set; }

        public int? RegionId { get; set; }
        public int CopyEntityId { get; set; }


    }
}
