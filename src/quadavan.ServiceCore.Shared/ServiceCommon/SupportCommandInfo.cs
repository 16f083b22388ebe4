/*
 * CommandAction with display text and permission, mirrored by ApiSupportCommandInfo.
 */
namespace quadavan.ServiceCommon {
    public class SupportCommandInfo : CommandAction {
        public string CommandText { get; set; }
        public string Permission { get; set; }
    }
}
