using System;

namespace quadavan.Entities
{
    public partial class CardHolder
    {
        /// <summary>When the card holder's access begins (ExpireDate is when it ends).</summary>
        public DateTime? StartDate { get; set; }

        public CardHolderStatus Status { get; set; }

        /// <summary>1 when the card holder's department is known; the card holder list shows other values as an unknown department.</summary>
        public int? TrueFalse { get; set; }

        public string Keywords { get; set; }

        public string CompanyContact { get; set; }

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

        /// <summary>The client's key of the create that added the card holder (CreateCardholder).</summary>
        public string IdempotencyKey { get; set; }
    }
}
