/*
 * Lookup inputs on one controller: the area variant carries the controller id and assigned areas,
 * and the alarm variant adds a timezone, an alternate group, option bitfields and an area number.
 */
using System.Collections.Generic;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.AlarmGroups.Dtos
{
    public class GetMatchedAreaGroupInput
    {
        public int ControllerId { get; set; }

        public IList<AssignedArea> AssignedAreas { get; set; }
    }

    public class GetMatchedAlarmGroupInput : GetMatchedAreaGroupInput
    {
        public int TimezoneNo { get; set; }

        public int AlternateAlarmGroupNo { get; set; }

        public uint Options { get; set; }
        public uint Menus { get; set; }
        public uint DeviceFlags { get; set; }
        public int AssignedAreaNo { get; set; }
    }
}
