/*
 * Data holder pairing a device type and permission string with the command actions and event
 * entries listed for it.
 */
using System;
using System.Collections.Generic;
using quadavan.ServiceCommon;

namespace quadavan.ServiceCore
{
    public class ComputerCategoryJson
    {
        public DeviceType DeviceType { get; set; }
        public String Permission { get; set; }
        public IList<CommandActionJson> CommandList { get; set; }
        public IList<CCatEventInfo> EventList { get; set; }
    }
}
