/*
 * Bundles the data for editing one card holder: the CardHolderEdit fields, MELLALIO views,
 * credentials and assigned region ids.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public partial class CardHolderForEditDto
    {
        public CardHolderEdit CardHolderDto { get; set; }

        public virtual IList<MELLALIOForViewDto> MellalioDtos { get; set; }

        public virtual IList<CreateOrEditCredentialDto> CredentialDtos { get; set; }
        
        public virtual IList<int> AssignedRegionIds { get; set; }
    }
}
