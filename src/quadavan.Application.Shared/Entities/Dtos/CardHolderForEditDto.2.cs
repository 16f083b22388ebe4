/*
 * Groups what the cardholder edit form loads: the cardholder, its MELLALIO rows, its credentials
 * and its assigned region ids.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class CardHolderForEditDto
    {
        public CardHolderEdit CardHolderDto { get; set; }

        public virtual IList<MELLALIOForViewDto> MellalioDtos { get; set; }

        public virtual IList<CreateOrEditCredentialDto> CredentialDtos { get; set; }

        public virtual IList<int> AssignedRegionIds { get; set; }
    }
}
