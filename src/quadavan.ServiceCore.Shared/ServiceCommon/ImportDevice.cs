/*
 * One device to import: its type, address, name, optional parent address and a list of control
 * commands.
 */
using System;
using System.Collections.Generic;

namespace quadavan.ServiceCommon {
    public class ImportDevice {
        public DeviceType Type { get; set; }
        public int Address { get; set; }
        public string Name { get; set; }
        public int? ParentAddress { get; set; }
        public IList<ControlCommand> ControlCommands { get; set; }
    }
}
