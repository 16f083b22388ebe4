/*
 * Marks a class as a handler for one command on one device type, and a class may carry several
 * such marks. MakeKey packs the device type and the command into a single integer key.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    internal sealed class CommandAttribute : Attribute
    {
        public int MappedKey { get; set; }

        public ControlCommand CommandType { get; set; }

        public CommandAttribute(DeviceType deviceType, ControlCommand commandType)
        {
            this.MappedKey = MakeKey(deviceType, commandType);
            this.CommandType = commandType;
        }

        public static int MakeKey(DeviceType deviceType, ControlCommand commandType)
        {
            // The device type goes in the upper 16 bits and the command in the lower; for example,
            // device 2 with command 5 gives 0x20005 = 131077.
            return ((int)deviceType << 16) + (int)commandType;
        }
    }
}
