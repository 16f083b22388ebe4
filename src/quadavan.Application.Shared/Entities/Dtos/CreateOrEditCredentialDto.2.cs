/*
 * Two shapes of a credential create-or-edit request that share the same core fields: a name,
 * group, optional cardholder, site code and card number or raw data, status, start and end dates,
 * and optional flags. CreateOrEditCredentialDto also implements IUpdateCredentialDto and adds a
 * bulk quantity and a PIN code. ApiCreateOrEditCredentialDto has neither of these and no
 * validation attributes.
 */
using Abp.Application.Services.Dto;
using System;
using System.ComponentModel.DataAnnotations;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CreateOrEditCredentialDto : EntityDto<int?>, IUpdateCredentialDto
    {
        public string Name { get; set; }
        public int CredentialGroupId { get; set; }
        /// <summary>
        /// Nullable, so a credential can be sent without a cardholder.
        /// </summary>
        public int? CardHolderId { get; set; }

        public ulong? SiteCode { get; set; }
        public ulong? CardNo { get; set; }
        public string RawData { get; set; }

        public CredentialStatus Status { get; set; }
        /// <summary>
        /// Both dates are nullable, so either bound may be omitted.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public UserCredentialType UserCredType { get; set; }
        public bool? CardOnly { get; set; }
        public bool? LongAccess { get; set; }
        public bool? Trace { get; set; }
        public bool? Privileged { get; set; }
        public bool? HSU { get; set; }
        public bool? Default { get; set; }
        public int? BulkQuantity { get; set; }
        /// <summary>
        /// Up to 32 characters; null passes the length check, while a 33-character code fails it.
        /// </summary>
        [StringLength(32)] public string PinCode { get; set; }
    }

    public class ApiCreateOrEditCredentialDto : EntityDto<int?>
    {
        public string Name { get; set; }
        public int CredentialGroupId { get; set; }
        public int? CardHolderId { get; set; }

        public ulong? SiteCode { get; set; }
        public ulong? CardNo { get; set; }
        public string RawData { get; set; }

        public CredentialStatus Status { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public UserCredentialType UserCredType { get; set; }
        public bool? CardOnly { get; set; }
        public bool? LongAccess { get; set; }
        public bool? Trace { get; set; }
        public bool? Privileged { get; set; }
        public bool? HSU { get; set; }
        public bool? Default { get; set; }
    }
}
