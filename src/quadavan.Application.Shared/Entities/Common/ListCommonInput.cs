/*
 * Shared list-query inputs. ListCommonInput extends ABP's paged and sorted request with text
 * filters and optional id, region, group, type and status lists. ListOperationInput adds an
 * operation type, and ApplyListInput names one entity, its device type and an operation.
 */
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Common
{
    public partial class ListCommonInput : PagedAndSortedResultRequestDto
    {
        public int Id { get; set; }
        public string Filter { get; set; }

        public DeviceType DeviceType { get; set; }

        public bool OnlySelected { get; set; }

        /// <summary>
        /// None of these lists is initialised, so each one is null unless the caller supplies it.
        /// </summary>
        public List<int> ControllerIds { get; set; }
        public List<int> RegionIds { get; set; }
        public List<int> DeviceGroups { get; set; }
        public List<int> DeviceInterlockGroups { get; set; }
        public List<int> DeviceIoLinkGroups { get; set; }
        public List<DeviceType> DeviceTypes { get; set; }
        /// <summary>
        /// Nullable ints, so null can appear as one of the status values.
        /// </summary>
        public List<int?> DeviceStatusList { get; set; }
        public List<int> OnlySelectedIds { get; set; }
        public bool ExactMatch { get; set; }
        public int? RecordId { get; set; }
        public int? RegionId { get; set; }
        public string SearchKey { get; set; }
        public bool isMyCards { get; set; }
        public string mCustomStr1 { get; set; }
        public int? OnlineId { get; set; }
    }

    public class ListOperationInput : ListCommonInput
    {
        public ListOperationType ListOperationType { get; set; }
    }

    public class ApplyListInput
    {
        public ListOperationType ListOperationType { get; set; }
        public int Id { get; set; }
        public DeviceType DeviceType { get; set; }
    }

}
