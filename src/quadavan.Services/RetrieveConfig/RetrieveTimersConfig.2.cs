/*
 * Decodes the controller's timer-defaults reply into a TimersData object and returns it as JSON.
 * The constructor points the inherited _header at the timer-defaults inquiry, and DecodePacket
 * overrides the base class's decoding step for each reply packet.
 */
using quadavan.ServiceCore;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCommon;
using quadavan.ServiceCommon.Shared;
using System.Text.Json;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using Microsoft.Extensions.Configuration;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Timers)]
    class RetrieveTimersConfig : RetrieveCommonSingleConfig
    {
        public RetrieveTimersConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = Header.V2TimerDefaultsInquireByNumber;
        }

        protected override string DecodePacket(byte[] packet)
        {
            TimersData timersData = new TimersData();
            // Decoding starts at offset 2, past the first two bytes of the packet. Each GetByte
            // call with ref ptr reads one byte and moves ptr on, so the order of the assignments
            // below must match the field order in the packet.
            int ptr = 2;

            timersData.AutoArmTime = TcUtility.GetByte(packet, ref ptr);
            timersData.UserCat2Time = TcUtility.GetByte(packet, ref ptr);
            timersData.UserCat3Time = TcUtility.GetByte(packet, ref ptr);
            timersData.UserCat4Time = TcUtility.GetByte(packet, ref ptr);
            timersData.UserCat5Time = TcUtility.GetByte(packet, ref ptr);
            timersData.UserCat6Time = TcUtility.GetByte(packet, ref ptr);
            timersData.UserCat7Time = TcUtility.GetByte(packet, ref ptr);
            timersData.UserCat8Time = TcUtility.GetByte(packet, ref ptr);
            timersData.AccessTest = TcUtility.GetByte(packet, ref ptr);
            timersData.SecureTest = TcUtility.GetByte(packet, ref ptr);
            timersData.WarningTime = TcUtility.GetByte(packet, ref ptr);
            timersData.DelayHoldupTime = TcUtility.GetByte(packet, ref ptr);
            timersData.SuspicionTime = TcUtility.GetByte(packet, ref ptr);
            timersData.ServiceTime = TcUtility.GetByte(packet, ref ptr);
            timersData.LocalAlarmReminderTimer = TcUtility.GetByte(packet, ref ptr);
            timersData.IndividualTestmodeTime = TcUtility.GetByte(packet, ref ptr);
            timersData.DoorsUnlockTime = TcUtility.GetByte(packet, ref ptr);
            timersData.TesterEventFlagTime = TcUtility.GetByte(packet, ref ptr);
            timersData.SirenTime = TcUtility.GetByte(packet, ref ptr);
            timersData.MainsFailTime = TcUtility.GetByte(packet, ref ptr);
            // The trailing fields are optional and are read in order only when the packet is
            // longer than 20, 21 and 23 bytes. Shorter replies leave those properties as this
            // method found them.
            if (packet.Length > 20)
            {
                timersData.CardToCodeTime = TcUtility.GetByte(packet, ref ptr);
            }
            if (packet.Length > 21)
            {
                timersData.MinAreaSearchTime = TcUtility.GetByte(packet, ref ptr);
                timersData.MaxAreaSearchTime = TcUtility.GetByte(packet, ref ptr);
            }
            if (packet.Length > 23)
            {
                timersData.TwinTripTime = TcUtility.GetByte(packet, ref ptr);
            }
            return JsonSerializer.Serialize(timersData);
        }
    }
}
