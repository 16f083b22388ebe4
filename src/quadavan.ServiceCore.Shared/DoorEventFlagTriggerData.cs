/*
 * A door event flag byte with an active time and an optional preferred camera number.
 */
namespace quadavan.ServiceCore.Shared
{
    public class DoorEventFlagTriggerData
    {
        public byte DoorEventFlag { get; set; }

        public ushort ActiveTime { get; set; }


        public byte? PreferredCamera { get; set; }
    }
}
