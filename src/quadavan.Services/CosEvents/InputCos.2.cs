/*
 * Turns input alarm, restore, tamper, isolation, masking and circuit-fault COS packets into
 * EventCosInfo records. The constructor fixes the device type as Input, so there is no cache
 * lookup as the door handlers do. ParseCosInfo reads a two-byte input number, runs the inherited
 * device parse, then adds area and user details, and returns the inherited _eventCosInfo.
 */
using System;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.CosEvents
{
    [Event(CosType.InputInAlarmByInputDefinition, EventCode.InputInAlarm)]
    [Event(CosType.InputRestoredByInputDefinition, EventCode.InputRestored)]
    [Event(CosType.InputInAlarmByInputDefinitionForcedSecurity, EventCode.InputInAlarmForceSecurity)]
    [Event(CosType.InputRestoredByInputDefinitionForcedSecurity, EventCode.InputRestoredForceSecurity)]
    [Event(CosType.InputInAlarmByInputDefinitionDoorSecurity, EventCode.InputInAlarmDoorSecurity)]
    [Event(CosType.InputRestoredByInputDefinitionDoorSecurity, EventCode.InputRestoredDoorSecurity)]
    [Event(CosType.InputInAlarmByInputDefinitionForcedEntry, EventCode.ForcedEntry)]
    [Event(CosType.InputRestoredByInputDefinitionForcedEntry, EventCode.ForcedEntryRestored)]
    [Event(CosType.ForcedSecurityInputInAlarm, EventCode.ForcedSecurityInputInAlarmByInputDefinition)]
    [Event(CosType.ForcedSecurityInputRestored, EventCode.ForcedSecurityInputRestoredByInputDefinition)]
    [Event(CosType.DoorSecurityInputInAlarm, EventCode.DoorSecurityInputInAlarm)]
    [Event(CosType.DoorSecurityInputRestored, EventCode.DoorSecurityInputRestored)]
    [Event(CosType.NotSupportInputUsedInAlarm, EventCode.NotSupportsInputDefenitionInAlarm)]
    [Event(CosType.NotSupportInputUsedRestored, EventCode.NotSupportsInputDefenitionRestored)]
    [Event(CosType.InputTamperInAlarm, EventCode.InputTamper)]
    [Event(CosType.InputTamperRestored, EventCode.InputTamperRestored)]
    [Event(CosType.IsolatedInputInAlarm, EventCode.IsolatedInputInAlarm)]
    [Event(CosType.IsolatedInputRestored, EventCode.IsolatedInputRestored)]
    [Event(CosType.InputIsolated, EventCode.InputIsolated)]
    [Event(CosType.InputDeisolated, EventCode.InputDeisolated)]
    [Event(CosType.InputShortCircuit, EventCode.InputShortCircuit)]
    [Event(CosType.InputShortCircuitRestored, EventCode.InputShortCircuitRestored)]
    [Event(CosType.InputOpenCircuit, EventCode.InputOpenCircuit)]
    [Event(CosType.InputOpenCircuitRestored, EventCode.InputOpenCircuitRestored)]
    [Event(CosType.InputMasked, EventCode.InputMasked)]
    [Event(CosType.InputSoakTestFailed, EventCode.InputSoakTestFailed)]
    [Event(CosType.InputPreAlarm, EventCode.InputPreAlarm)]
    [Event(CosType.InputFault, EventCode.InputFault)]
    internal class InputCos : BaseCosEvent, IEventCosHandler
    {
        // Setting _deviceType here means every packet handled by this instance is treated as an
        // input.
        public InputCos(EventCode eventCode)
        {
            _eventCode = eventCode;
            _deviceType = DeviceType.Input;
        }

        public EventCosInfo ParseCosInfo(int controllerId, byte[] cosPacket)
        {
            // BitConverter.ToInt16 reads bytes 12 and 13 in the machine's byte order, which is
            // little-endian on common platforms, so 0x05, 0x01 gives 261. Values above 32767 come
            // out negative, and a packet shorter than 14 bytes throws.
            int deviceNo = BitConverter.ToInt16(cosPacket, 12);
            ParseCosInfo(controllerId, deviceNo, cosPacket);
            // Area details are added before user details here, the reverse of the DoorCos order.
            AddAreaInfo(controllerId, cosPacket);
            AddUserInfo(controllerId, cosPacket);

            return _eventCosInfo;
        }
    }
}
