using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Common
{
    public class ListCommonInput : PagedAndSortedResultRequestDto
    {
        public int Id { get; set; }
        public string Filter { get; set; }

        public DeviceType DeviceType { get; set; }

        public bool OnlySelected { get; set; }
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
