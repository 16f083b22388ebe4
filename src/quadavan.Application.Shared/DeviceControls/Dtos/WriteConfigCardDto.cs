/*
 * Extends DeviceCommandAction with a reader address, integer option fields and boolean flags for a
 * configuration card.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls.Dtos
{
    public class WriteConfigCardDto : DeviceCommandAction
    {
        public int ReaderAddress { get; set; }
        public int ProtocolOptions { get; set; }
        public int ReaderOptions { get; set; }
        public int EgressControl { get; set; }
        public int SecurityMode { get; set; }
        public int OnlineBlueLedOptions { get; set; }
        public int OnlineRedLedOptions { get; set; }
        public int OfflineLedOptions { get; set; }
        /// <summary>
        /// Plain bool properties, so each is false unless the caller sets it.
        /// </summary>
        public bool ValidCardBeep { get; set; }
        public bool ValidCardLedFlash { get; set; }
        public bool Watchdog { get; set; }
        public bool ReaderOptionCard { get; set; }
    }
}
