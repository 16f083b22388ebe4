using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// The edit form uses AssignedArea, while the view form uses AssignedAreaForViewDto, which adds
    /// a Name.
    /// </summary>
    public class AreaGroupForEditDto : UmsDeviceCommonDto
    {
        /// <summary>
        /// The areas list, if user selected area group, then the areas/area should be used
        /// </summary>
        public IList<AssignedArea> AssignedAreas { get; set; }
    }
}
