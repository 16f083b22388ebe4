/*
 * Connection settings for one uid: an enabled flag, a password and a flag marking the password as
 * changed.
 */
namespace quadavan.ServiceCommon {
    public class ScpConnectionDto {
        public string ScpUid { get; set; }
        public bool Enabled { get; set; }
        public string ConnectionPassword { get; set; }
        public bool ConnectionPasswordChanged { get; set; }
    }
}
