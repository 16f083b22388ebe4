/*
 * ApiCommandAction extended with a command display text and a permission string.
 */
namespace quadavan.ServiceCommon {
    public class ApiSupportCommandInfo : ApiCommandAction {
        public string CommandText { get; set; }
        public string Permission { get; set; }
    }
}
