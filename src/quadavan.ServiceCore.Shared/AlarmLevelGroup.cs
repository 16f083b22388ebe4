/*
 * Plain data records for an alarm control level: a ushort timezone, two int flag words and a list
 * of per-area entries, each an area number with a flag byte. The CTPlus subtype adds a NacId.
 */
using System;
using System.Collections.Generic;

namespace quadavan.ServiceCore.Shared
{
    public class AreaControl
    {
        public byte AreaNumber { get; set; }

        public byte Flags { get; set; }
    }

   

    public class NacAlarmControlLevelData
    {
        public ushort Timezone { get; set; }

        public int Flags { get; set; }

        public int MenuFlags { get; set; }

        public List<AreaControl> AreaControlList { get; set; }
    }



    public class NacAlarmControlLevelDataCTPlus : NacAlarmControlLevelData
    {
        public int NacId { get; set; }
    }
}
