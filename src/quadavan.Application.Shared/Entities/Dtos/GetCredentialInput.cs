/*
 * Credential list inputs. Two of them add one optional id to GetAllWmsCommonsInput and so keep its
 * 500-row default, while GetCredentialControllersInput derives from the ABP base without it.
 */
using Abp.Application.Services.Dto;

namespace quadavan.Entities.Dtos
{
    public class GetCredentialInput : GetAllWmsCommonsInput
    {
        public int? CardholderId { get; set; }
    }

    public class GetCredentialInGroupInput : GetAllWmsCommonsInput
    {
        public int? CredentialGroupId { get; set; }
    }

    public class GetCredentialControllersInput : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public int? CredentialId { get; set; }
        public int? SiteId { get; set; }
        public int? RegionId { get; set; }
    }
}
