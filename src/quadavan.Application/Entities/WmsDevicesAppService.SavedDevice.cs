namespace quadavan.Entities
{
    public partial class WmsDevicesAppService
    {
        /// <summary>
        /// Id of the device the last CreateOrEdit of this call saved; Current_Completed refreshes it
        /// once the unit of work has committed.
        /// </summary>
        private int _savedDeviceId;
    }
}
