namespace quadavan.ServiceCore.Shared
{
    public partial class PanelData
    {
        /// <summary>
        /// The panel's D3000 type (Device.D3000Type).
        /// </summary>
        public int D3000Type { get; set; }
    }
}
