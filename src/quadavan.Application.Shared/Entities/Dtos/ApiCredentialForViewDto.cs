/*
 * Carries one credential for API responses and implements ICredentialDto. It places the holder's
 * names and the credential group's name beside the card fields.
 */
using System;
using Abp.Application.Services.Dto;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class ApiCredentialForViewDto : EntityDto, ICredentialDto
    {
        public string Name { get; set; }

        /// <summary>
        /// CardHolderId is nullable, so a credential can be shown with no holder.
        /// </summary>
        public int? CardHolderId { get; set; }

        public string CardHolderLastName { get; set; }

        public string CardHolderFirstName { get; set; }

        /// <summary>
        /// SiteCode and CardNo are nullable unsigned 64-bit values; RawData is a separate string
        /// form of the card data.
        /// </summary>
        public ulong? SiteCode { get; set; }

        public ulong? CardNo { get; set; }

        public int Technology { get; set; }

        public UserCredentialType UserCredType { get; set; }

        public string CredGroupName { get; set; }

        public int CredentialGroupId { get; set; }

        public string RawData { get; set; }

        public CredentialStatus Status { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public bool Selected { get; set; }
        
        public string ExtraInfo { get; set; }

        public DateTime? LastModified { get; set; }
    }
}
