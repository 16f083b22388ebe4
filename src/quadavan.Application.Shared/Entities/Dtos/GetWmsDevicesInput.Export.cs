namespace quadavan.Entities.Dtos
{
    public partial class GetWmsDevicesInput
    {
        /// <summary>
        /// Set when a report export calls the device list (GetAllForObserverPaginatedAsync then orders by
        /// Id descending).
        /// </summary>
        public string Method { get; set; }
        public string Path { get; set; }
    }
}
