/*
 * Read-side credential shapes. CredentialForViewDto and ApiCredentialForViewDto both implement
 * ICredentialDto and carry the credential, its cardholder's names, its group and its status data.
 * They differ only in that the former also holds TechnologyText and StatusText. ControllerUsersDto
 * pairs an Id and a name with a controller-side user number.
 */
using System;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class CredentialForViewDto : EntityDto, ICredentialDto
    {
        public string Name { get; set; }
        /// <summary>
        /// Nullable, matching CardHolderId on the create-or-edit input.
        /// </summary>
        public int? CardHolderId { get; set; }
        public string CardHolderLastName { get; set; }
        public string CardHolderFirstName { get; set; }
        public ulong? SiteCode { get; set; }
        public ulong? CardNo { get; set; }
        /// <summary>
        /// A plain int code here, with TechnologyText beside it for display.
        /// </summary>
        public int Technology { get; set; }
        public UserCredentialType UserCredType { get; set; }
        public string CredGroupName { get; set; }
        public int CredentialGroupId { get; set; }
        public string RawData { get; set; }

        public CredentialStatus Status { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// Selected, ExtraInfo and the two text fields are view-side values that the create-or-edit
        /// input does not have.
        /// </summary>
        public bool Selected { get; set; }
        public string ExtraInfo { get; set; }
        public string TechnologyText { get; set; }
        public string StatusText { get; set; }
    }

    public class ControllerUsersDto : EntityDto
    {
        public string Name { get; set; }
        /// <summary>
        /// UserNo is a plain int, separate from the Id inherited from EntityDto.
        /// </summary>
        public int UserNo { get; set; }
    }

    public class ApiCredentialForViewDto : EntityDto, ICredentialDto
    {
        public string Name { get; set; }
        public int? CardHolderId { get; set; }
        public string CardHolderLastName { get; set; }
        public string CardHolderFirstName { get; set; }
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
    }
}
