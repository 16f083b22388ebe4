using System;
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// The card holder's edit inputs beside its CardHolderDto that UpdateCardholderForEdit and CreateCardholder
    /// (WmsCardHoldersAppService.ListExportAndSave.cs) read.
    /// </summary>
    public partial class CardHolderForEditDto
    {
        public bool IsOfflineAccessAllowed { get; set; }

        /// <summary>When the card holder's access begins (the activation date).</summary>
        public DateTime? StartDate { get; set; }

        /// <summary>Keywords separated by ", ".</summary>
        public string Keywords { get; set; }

        public int TimeZoneId { get; set; }

        public string CompanyName { get; set; }

        public string CompanyContact { get; set; }

        public DateTime? ExpireDate { get; set; }

        /// <summary>A client's key for one create: a resend with the same key within 5 seconds adds no second card holder.</summary>
        public string IdempotencyKey { get; set; }

        public CardHolderAvatarDtoBase64String AvatarImg { get; set; }

        public bool? AutoGenerate { get; set; }

        public string Salutation { get; set; }

        /// <summary>Blob custom field values: Id the custom field, Base64Data its content.</summary>
        public IList<BlobDto> CustomBlobFields { get; set; }

        public int AlternativeUagId { get; set; }

        public string AlternativeUagName { get; set; }

        public string SelectUAGName { get; set; }
    }

    public class CardHolderAvatarDtoBase64String
    {
        public string Picture { get; set; }

        public string ImageType { get; set; }
    }
}
