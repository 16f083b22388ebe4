/*
 * Extends RegionDto for region control with status texts, supported commands, the chosen command
 * and a region UID string.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class RegionControlDto : RegionDto
    {
        public IList<string> Statuses { get; set; }
        public IList<SupportCommandInfo> SupportCommands { get; set; }
        public CommandAction SelectedCommand { get; set; }
        public string RegionUID { get; set; }
    }
}
