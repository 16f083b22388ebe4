namespace quadavan.ServiceCore.Shared
{
    public partial class NacLiftGroupedData
    {
        /// <summary>
        /// The lift's release section (WmsDevicesAppService copies it into the lift's combined data).
        /// </summary>
        public NacLiftReleaseData LiftReleaseData { get; set; }
    }

    /// <summary>
    /// Release settings of a NAC lift; no reader or writer names a field of it.
    /// </summary>
    public class NacLiftReleaseData
    {
    }
}
