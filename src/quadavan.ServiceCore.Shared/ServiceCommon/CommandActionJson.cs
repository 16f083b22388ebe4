/*
 * CommandAction extended with an override permission string.
 */
namespace quadavan.ServiceCommon {
    public class CommandActionJson : CommandAction {
        public string OverridePermission { get; set; }
    }
}
