/*
 * Version string, short and display application names, and a compatibility flag.
 */
namespace quadavan.ServiceCommon {
    public class SystemInfoDto {
        public string QuadavanVersion { get; set; }
        public string AppShortName { get; set; }
        public string AppDisplayName { get; set; }
        public bool IsCompatible { get; set; }
    }
}
