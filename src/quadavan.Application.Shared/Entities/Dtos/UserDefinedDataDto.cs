/*
 * One user-defined data entry keyed by entity id. It holds optional text, a number and two
 * date-time values, and any of them may be null.
 */
using Abp.Application.Services.Dto;
using Castle.Core.Internal;
using quadavan.ServiceCore.Shared;
using System;
using System.ComponentModel.DataAnnotations;

namespace quadavan.Entities.Dtos
{
    public class UserDefinedDataDto : EntityDto
    {
        public string Text { get; set; }

        public int? Number { get; set; }

        public DateTime? DateTime1 { get; set; }

        public DateTime? DateTime2 { get; set; }
    }
}
