/*
 * Defines the web view of a credential, which has every member of ApiCredentialForViewDto. It adds
 * technology and status text, controller card status, controller credential type, a ReussiId and a
 * UAGLinked flag. It also defines ControllerUsersDto, a name paired with a user number.
 */
using System;
using Abp.Application.Services.Dto;

using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public partial class CredentialForViewDto : EntityDto, ICredentialDto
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
        
        /// <summary>
        /// TechnologyText and StatusText are string companions to the Technology int and the Status
        /// enum.
        /// </summary>
        public string TechnologyText { get; set; }
        
        public string StatusText { get; set; }

        public DateTime? LastModified { get; set; }

        // Read by the services' assigned-credentials report (ReportService).
        public ControllerCardStatus ControllerCardStatus { get; set; }

        public ControllerCredentialType CredentialType { get; set; }

        public string ReussiId { get; set; }

        /// <summary>
        /// UAGLinked is a plain bool here, while the card holder edit DTOs use bool?.
        /// </summary>
        public bool UAGLinked { get; set; }
    }

    /// <summary>
    /// Beside the inherited Id, this type carries only a Name and a UserNo.
    /// </summary>
    public class ControllerUsersDto : EntityDto
    {
        public string Name { get; set; }

        // It means Id, "UserNo" named for the same reason we did it for Controllers
        public int UserNo { get; set; }
    }
}
