/*
 * Pairs an integer id with a CommandAction value.
 */
using quadavan.ServiceCore.Shared;

namespace quadavan.DeviceControls
{
    public class ActionItem
    {
        public int Id { get; set; }

        public CommandAction CommandAction { get; set; }
    }
}
