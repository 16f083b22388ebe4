/*
 * A credential row in UmsCredential, which must belong to a credential group and may belong to a
 * card holder, with its encrypted number, card data, status and date range. The class is partial:
 * WmsCredential.Card.cs adds isAllowedCustomCardNumber to the same entity.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities
{
    /// <summary>
    /// A card or PIN of a card holder.
    /// </summary>
    [Table("UmsCredential")]
    public partial class WmsCredential : FullAuditedEntity, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        /// <summary>
        /// Nullable, so a credential can exist with no card holder, and the CardHolder navigation
        /// is then null.
        /// </summary>
        public int? CardHolderId { get; set; }

        [ForeignKey(nameof(CardHolderId))]
        public CardHolder CardHolder { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Not nullable, so every credential row points to a credential group.
        /// </summary>
        public int CredentialGroupId { get; set; }

        [ForeignKey(nameof(CredentialGroupId))]
        public CredentialGroup CredentialGroup { get; set; }

        /// <summary>
        /// Stored encrypted (CryptoPrivate.Encrypt of the number).
        /// </summary>
        public string CardNumber { get; set; }

        public ulong? SiteCode { get; set; }

        public int? IssueLevel { get; set; }

        public string RawData { get; set; }

        public int? Flags { get; set; }

        public CredentialStatus Status { get; set; }

        /// <summary>
        /// Both dates are optional; a null leaves no date stored for that end of the range.
        /// </summary>
        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }
    }
}
