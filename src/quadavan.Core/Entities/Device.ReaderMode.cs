namespace quadavan.Entities
{
    public partial class Device
    {
        /// <summary>A reader's mode (ReaderMode): a card reader or a logger.</summary>
        public short Mode { get; set; }
    }
}
