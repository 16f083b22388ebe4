/*
 * Rewrites the handler's event code according to which door input tripped, then hands over to
 * DoorCos parsing. The input number at byte 13 picks the open, forced or held variant. The name of
 * the current event code picks between the DoorInput and DoorInterlock families, and between the
 * alarm and restored forms. Because _eventCode is reassigned on the instance, a later call starts
 * from the rewritten code, not the one passed to the constructor.
 */
using System;
using System.Linq;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    [Event(CosType.OpenCloseMonitoringTripInput, EventCode.DoorInputOpen)]
    [Event(CosType.OpenCloseMonitoringRestoreInput, EventCode.DoorInputOpenRestored)]
    [Event(CosType.ForcedOpenInputTrip, EventCode.DoorInputHeld)]
    [Event(CosType.ForcedOpenInputRestore, EventCode.DoorInputHeldRestored)]
    [Event(CosType.HeldOpenTimeout, EventCode.DoorInterlockOpen)]
    [Event(CosType.HeldOpenTimeoutRestore, EventCode.DoorInterlockOpenRestored)]
    internal class DoorInputCos : DoorCos
    {
        public DoorInputCos(EventCode eventCode)
            : base(eventCode)
        {
        }

        public override EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            // Byte 13 selects the variant: 1 gives Open, 2 gives Forced, and 3 gives Held for the
            // interlock family only. Any other value leaves _eventCode unchanged.
            int input = cosPacket.GetByte(13);
            // The enum name is matched by substring; for example, DoorInputHeldRestored with input
            // 2 becomes DoorInputForcedRestored.
            string eventCode = Enum.GetName(_eventCode.GetType(), _eventCode);
            if (input == 1)
            {
                if (eventCode.Contains("DoorInput"))
                {
                    _eventCode = eventCode.Contains("Restored") ?
                        EventCode.DoorInputOpenRestored : EventCode.DoorInputOpen;
                }
                else if (eventCode.Contains("DoorInterlock"))
                {
                    _eventCode = eventCode.Contains("Restored") ?
                        EventCode.DoorInterlockOpenRestored : EventCode.DoorInterlockOpen;
                }
            }
            else if (input == 2)
            {
                if (eventCode.Contains("DoorInput"))
                {
                    _eventCode = eventCode.Contains("Restored") ?
                        EventCode.DoorInputForcedRestored : EventCode.DoorInputForced;
                }
                else if (eventCode.Contains("DoorInterlock"))
                {
                    _eventCode = eventCode.Contains("Restored") ?
                        EventCode.DoorInterlockForcedRestored : EventCode.DoorInterlockForced;
                }
            }
            else if (input == 3 && eventCode.Contains("DoorInterlock"))
            {
                  _eventCode = eventCode.Contains("Restored") ?
                        EventCode.DoorInterlockHeldRestored : EventCode.DoorInterlockHeld;
            }
            
            
            // The base parse runs after the rewrite, so any use of _eventCode inside it sees the
            // adjusted value.
            _eventCosInfo = base.ParseCosInfo(controllerId, cosPacket);
            // Overwrites OtherInfo with the raw input number, for example "input 2".
            _eventCosInfo.EventInfoData.OtherInfo = $"input {input}";
            return _eventCosInfo;
        }
    }
}
