/*
 * Reports the version and app names with a compatibility flag, which is false unless set.
 */
namespace quadavan.ServiceCore.Shared;

public class SystemInfoDto
{
    public string QuadavanVersion { get; set; }
    public string AppShortName { get; set; }
    public string AppDisplayName { get; set; }

    public bool IsCompatible { get; set; }
}
