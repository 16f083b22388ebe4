using System.Collections.Generic;

namespace quadavan.DeviceControls.Dtos
{

    /// <summary>
    /// Snake_case property names carry through to serialized output unless a naming policy is set,
    /// so renaming them changes the wire format.
    /// </summary>
    public class SupportFirmwareInfo
    {
        public string version { get; set; }
        public FwStatusType status_type { get; set; }
        public FwReleaseType release_type { get; set; }
        public FirmwareType firmware_type { get; set; }
        public string path { get; set; }
        public string file_description { get; set; }
        public string beta_password { get; set; }
    }

    public class GetSupportFirmwaresDto
    {
        /// <summary>
        /// device uid, index=10
        /// </summary>
        public string DeviceUid { get; set; }
        /// <summary>
        /// password, if the firmware type is beta beta, user must enter the corresponding password
        /// </summary>
        public string BetaPassword { get; set; }
    }

    /// <summary>
    /// Response wrapper; SupportFirmwares stays null until assigned, so check it before iterating.
    /// </summary>
    public class SupportFirmwaresDto
    {
        /// <summary>
        /// info about firmware
        /// </summary>
        public IList<SupportFirmwareInfo> SupportFirmwares { get; set; }
    }

    public class FirmwareReleaseNotes
    {
        /// <summary>
        /// version and release notes, index=2
        /// </summary>
        public string release_notes { get; set; }
    }
}
