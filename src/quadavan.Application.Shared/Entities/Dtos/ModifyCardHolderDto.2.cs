/*
 * Bundles one cardholder edit with lists of changes to apply alongside it; each credential entry
 * carries its own payload and AddOrRemove flag.
 */
using Abp.Application.Services.Dto;
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class ModifyCardHolderDto : EntityDto
    {
        public CardHolderEdit CardHolderDto { get; set; }
        public virtual IList<ModifyMELLALIODto> ModifyMELLALIODtos { get; set; }
        public virtual IList<ModifyCredentialDto> ModifyCredentialDtos { get; set; }
        public virtual IList<ModifyRegionDto> ModifyRegionDtos { get; set; }
    }
}
