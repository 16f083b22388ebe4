/*
 * Holds an ScpEngine response status with a message, and a DeviceCommandAction carrying card
 * format, site code, card number and an overwrite flag.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls.Dtos
{
    public class ScpResult
    {
        public ScpEngine.ScpResponseStatus ResponseStatus { get; set; }
        public string Message { get; set; }
    }

    public class WriteCardControlDto : DeviceCommandAction
    {
        public int CardFormat { get; set; }
        public int SiteCode { get; set; }
        public int CardNumber { get; set; }
        public bool ForcedOverwrite { get; set; }
    }
}
