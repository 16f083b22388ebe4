/*
 * Card-format data: one card's technology, site code, number and offset; a supported format's bit
 * count and its site and card ranges; raw card data; and a list of supported formats.
 */
using Abp.Application.Services.Dto;
using System;
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class GetCardDataDto
    {
        public int Technology { get; set; }
        public UInt64 SiteCode { get; set; }
        public UInt64 CardNumber { get; set; }
        public int CardOffset { get; set; }
    }

    public class SupportFormatDto
    {
        public int Technology { get; set; }
        public string ResourceText { get; set; }
        public int Bits { get; set; }
        /// <summary>
        /// The ranges are UInt64, the same type as SiteCode and CardNumber above, so they can be
        /// compared without conversion.
        /// </summary>
        public UInt64 SiteCodeMin { get; set; }
        public UInt64 SiteCodeMax { get; set; }
        public UInt64 CardMin { get; set; }
        public UInt64 CardMax { get; set; }
        public int? Id { get; set; }
        public bool CustomFormat { get; set; }
    }

    public class CardDataDto
    {
        public string RawData { get; set; }    
    }

    public class SupportCardFormatsDto
    {
        public IList<SupportFormatDto> SupportFormats { get; set; }
    }
}
