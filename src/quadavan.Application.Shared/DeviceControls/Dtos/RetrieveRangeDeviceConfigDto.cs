using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls.Dtos
{
    /// <summary>
    /// Nullable members let a caller omit a value so the documented default applies, which a plain
    /// int would hide behind zero.
    /// </summary>
    public class RetrieveRangeDeviceConfigDto
    {
        /// <summary>
        /// DeviceType, index=12
        /// </summary>
        public DeviceType DeviceType { get; set; }
        /// <summary>
        /// ControllerId, index=11
        /// </summary>
        public int ControllerId { get; set; }
        /// <summary>
        /// if earlier than Reader 0.0.0.16 or IOM 0.0.0.13, fill in pardrr
        /// index=41
        /// </summary>
        public int? ParentAddress { get; set; }
        /// <summary>
        /// the start record id, if not fill in, default 1
        /// index=46
        /// </summary>
        public int? StartRecord { get; set; }
        /// <summary>
        /// the end record id, if not fill in, will retrieve all records
        /// index=47
        /// </summary>
        public int? EndRecord { get; set; }
        /// <summary>
        /// 0: reterieve all cards and events, 1: only events, 2 : only cards
        /// index=54, default 1
        /// </summary>
        public int? Option { get; set; }
    }
}
