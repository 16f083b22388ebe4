/*
 * One choice of a parameter: its display key text and its value.
 */
namespace quadavan.ServiceCommon {
    public class ActionSelect {
        public string KeyText { get; set; }
        public string Value { get; set; }
    }
}
