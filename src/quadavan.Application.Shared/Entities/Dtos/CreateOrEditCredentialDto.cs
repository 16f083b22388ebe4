/*
 * Holds three shapes of credential input. CreateOrEditCredentialDto implements
 * IUpdateCredentialDto and ICredentialDto and also carries a bulk quantity and a pin code.
 * ApiCreateOrEditCredentialDto has the same card fields and flags for API callers but lacks those
 * two. ModifyCredentialDto wraps one credential with a flag that tells a bulk change to add it or
 * remove it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    #region Internal web.host data structures

    /// <summary>
    /// The key is a nullable int, so Id may be left null.
    /// </summary>
    public class CreateOrEditCredentialDto : EntityDto<int?>, IUpdateCredentialDto, ICredentialDto
    {
        public string Name { get; set; }
        
        public int CredentialGroupId { get; set; }

        public int? CardHolderId { get; set; }

        // Complete fields or raw data
        public ulong? SiteCode { get; set; }

        public ulong? CardNo { get; set; }

        public string RawData { get; set; }

        public CredentialStatus Status { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public UserCredentialType UserCredType { get; set; }
    
        /// <summary>
        /// The option flags are nullable bools, so each one has three states and an unset flag can
        /// be told apart from false.
        /// </summary>
        public bool? CardOnly { get; set; }

        public bool? LongAccess { get; set; }

        public bool? Trace { get; set; }

        public bool? Privileged { get; set; }

        public bool? HSU { get; set; }

        public bool? Default { get; set; }

        /// <summary>
        /// BulkQuantity is nullable and exists only on this type, not on the API form.
        /// </summary>
        public int? BulkQuantity { get; set; }

        // Pin code
        [StringLength(32)]
        public string PinCode { get; set; }
    }
    
    #endregion
    
    #region Api web.host data structures

    /// <summary>
    /// Mirrors the card fields and flags of CreateOrEditCredentialDto. It has no BulkQuantity or
    /// PinCode and implements neither interface.
    /// </summary>
    public class ApiCreateOrEditCredentialDto : EntityDto<int?>
    {
        public string Name { get; set; }

        public int CredentialGroupId { get; set; }

        public int? CardHolderId { get; set; }

        // Complete fields or raw data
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

    #endregion

    #region Bulk Modify support

    public class ModifyCredentialDto
    {
        public CreateOrEditCredentialDto CredentialDto {get; set;}

        /// <summary>
        /// true to add, false to remove this authorisation.
        /// </summary>
        public bool AddOrRemove {get;set;}
    }

    #endregion
}
