/*
 * Extends UAGEditDto with MELLALIOForViewDto assignments and a selection flag.
 */
using System.Collections.Generic;

namespace quadavan.Entities.Dtos
{
    public class UAGForEditDto : UAGEditDto
    {
        public IList<MELLALIOForViewDto> AssignedCAGs { get; set; }

        public bool Selected { get; set; }


    }


}
