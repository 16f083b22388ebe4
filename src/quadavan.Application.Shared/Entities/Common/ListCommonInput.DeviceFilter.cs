using quadavan.Entities.Dtos;

namespace quadavan.Entities.Common
{
    public partial class ListCommonInput
    {
        /// <summary>Exact-match device filters of the logger and reader lists (an Id above 0, a non-empty Name).</summary>
        public DeviceDto MaxDeviceInputFilter { get; set; }

        public DeviceDto MinDeviceInputFilter { get; set; }
    }
}
