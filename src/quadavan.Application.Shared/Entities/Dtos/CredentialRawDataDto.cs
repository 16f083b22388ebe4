/*
 * Types for showing supported card formats. GetCardDataDto carries a technology ordinal, site
 * code, card number and offset, and CardDataDto carries a raw data string. SupportFormatDto
 * describes one format's bit count and value ranges, and SupportCardFormatsDto collects a list of
 * them.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    #region Web.host internally used data structures for Display "Supported Card Format"

    public class GetCardDataDto
    {
        /// <summary>
        /// The ordinal value of a CardTechnology enum member.
        /// </summary>
        public int Technology { get; set; }

        public ulong SiteCode { get; set; }

        public ulong CardNumber { get; set; }

        public int CardOffset { get; set; }
    }

    public class SupportFormatDto
    {
        public int Technology { get; set; }

        public string ResourceText { get; set; }

        public int Bits { get; set; }

        /// <summary>
        /// SiteCodeMin, SiteCodeMax, CardMin and CardMax are unsigned 64-bit bounds for the site
        /// code and the card number.
        /// </summary>
        public ulong SiteCodeMin { get; set; }

        public ulong SiteCodeMax { get; set; }

        public ulong CardMin { get; set; }

        public ulong CardMax { get; set; }

        /// <summary>
        /// Id is nullable, and CustomFormat marks an entry as a custom format.
        /// </summary>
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
    #endregion
}
