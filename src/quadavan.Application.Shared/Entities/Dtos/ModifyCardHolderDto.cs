using Abp.Application.Services.Dto;
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// This DTO is used to both update a card holder and their CAGs and region assignments 
    /// in one hit.
    /// </summary>
    public class ModifyCardHolderDto : EntityDto<int>
    {
        /// <summary>
        /// The card holder to update. The "Id" property here is ignored.
        /// </summary>
        public CardHolderEdit CardHolderDto { get; set; }

        public virtual IList<ModifyMELLALIODto> ModifyMELLALIODtos { get; set; }
        
        /// <summary>
        /// Credential and region entries each carry an AddOrRemove flag, so one request can mix
        /// additions and removals.
        /// </summary>
        public virtual IList<ModifyCredentialDto> ModifyCredentialDtos { get; set; }

        public virtual IList<ModifyRegionDto> ModifyRegionDtos { get; set; }
    }
}
