/*
 * Data shapes for a firmware repository listing. FirmwareRepoJson holds FirmwareInfo entries, each
 * with a version, status, release and firmware type, file path, SHA-256 hash and descriptive text.
 * With default serializer settings, the snake_case property names are written as they stand.
 */
using System.Collections.Generic;
using quadavan.DeviceControls;

namespace quadavan.ServiceCore.Shared
{
    public class FirmwareInfo
    {
        public string? version { get; set; }
        public FwStatusType status_type { get; set; }
        public FwReleaseType release_type { get; set; }

        public FirmwareType firmware_type { get; set; }
        public string? path { get; set; }

        public string? sha256_hash { get; set; }

        public string? file_description { get; set; }

        public string? release_notes { get; set; }

        public string? beta_password { get; set; }

        public string? notes_content { get; set; }
    }

    public class FirmwareRepoJson
    {
        public IList<FirmwareInfo>? firmware_list { get; set; }
    }
}
