/*
 * Adds the card holder's PIN, status, validity dates, access groups, flags, photo reference and
 * creation time to the view DTO. The dates are nullable, so an unset date stays null rather than
 * becoming DateTime.MinValue.
 */
using System;

namespace quadavan.Entities.Dtos
{
    public partial class CardHolderForViewDto
    {
        /// <summary>
        /// Pin is an int, unlike CustomPIN in CardHolderForViewDto.List.cs, which holds the PIN
        /// custom field's text.
        /// </summary>
        public int Pin { get; set; }

        public CardHolderStatus Status { get; set; }

        public string AssociatedStatusName { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public DateTime? ExpireDate { get; set; }

        public string UAGName { get; set; }

        public int? TrueFalse { get; set; }

        public int TimeZoneId { get; set; }

        public int AlternativeUagId { get; set; }

        public string AlternativeUagName { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsAPBAdmin { get; set; }

        public bool ConfirmEmail { get; set; }

        public bool IsMobileEmConfigTemporaryAccessKey { get; set; }

        public bool IsOfflineAccessAllowed { get; set; }

        public DateTime? PhotoTimestamp { get; set; }

        public int? PhotoId { get; set; }

        public string CompanyName { get; set; }

        public DateTime CreationTime { get; set; }
    }
}
