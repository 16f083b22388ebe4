/*
 * Data for a Scp connection: its uid, an enabled flag, a connection password and whether that
 * password has changed.
 */
namespace quadavan.ServiceCore.Shared;

public class ScpConnectionDto
{
    public string? ScpUid { get; set; }
    public bool Enabled { get; set; }
    public string? ConnectionPassword { get; set; }
    public bool ConnectionPasswordChanged { get; set; }
}
