/*
 * Wraps a list of ActionItem entries, each an id with its command action.
 */
using System.Collections.Generic;

namespace quadavan.DeviceControls
{
    public class ActionSelectionDto
    {
        public IList<ActionItem> ActionItems { get; set; }
    }
}
