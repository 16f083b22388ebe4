/*
 * Text describing one event, split by source (device, controller, user, reader, region, floor,
 * area, other), plus event and custom text. Every field is nullable, including the two optional
 * camera numbers.
 */
namespace quadavan.ServiceCore.Shared
{
    public class EventInfoData
    {
        public string? DeviceInfo { get; set; }

        public string? ControllerInfo { get; set; }

        public string? UserInfo { get; set; }

        public string? ReaderInfo { get; set; }

        public string? RegionInfo { get; set; }

        public string? FloorInfo { get; set; }

        public string? AreaInfo { get; set; }

        public string? OtherInfo { get; set; }

        public string? EventText { get; set; }

        public string? CustomText { get; set; }

        public int? Camera1 { get; set; }

        public int? Camera2 { get; set; }
    }
}
