/*
 * Base paged query inputs: GetAllCommonsInput and GetAllWmsCommonsInput set MaxResultCount to 500
 * in their constructors, and the classes below derive from them to add one optional id.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class GetAllCommonsInput : PagedAndSortedResultRequestDto
    {
        public GetAllCommonsInput()
        {
            // Runs before a model binder or deserializer sets properties, so a MaxResultCount sent
            // by the caller still wins; derived classes inherit this 500 through the base
            // constructor call.
            MaxResultCount = 500;
        }

        public string Filter { get; set; }
    }

    public class GetAllWmsCommonsInput : PagedAndSortedResultRequestDto
    {
        public GetAllWmsCommonsInput()
        {
            MaxResultCount = 500;
        }

        public string Filter { get; set; }
        public bool OnlySelected { get; set; }
    }

    public class GetControllerLinkInput : GetAllWmsCommonsInput
    {
        public int? DeviceId { get; set; }
    }

    public class GetRegionInput : GetAllWmsCommonsInput
    {
        public int? RegionId { get; set; }
    }

    public class GetAutomationTrigger : GetAllWmsCommonsInput
    {
        public int? AutomationId { get; set; }
    }

    public class GetControllerCommonsInput : GetAllCommonsInput
    {
        public int? ControllerId { get; set; }
        public bool OnlySelected { get; set; }
    }
}
