/*
 * Extends AssignedArea with a display name for views.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class AssignedAreaForViewDto : AssignedArea
    {
        public string Name { get; set; }
    }
}
