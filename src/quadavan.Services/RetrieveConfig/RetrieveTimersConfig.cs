/*
 * Decodes the panel's timers record into JSON. A fixed block of twenty one-byte timers is read
 * from index 2 onward. Further timers are read only when the packet is long enough, so shorter
 * replies keep those fields at their defaults.
 */
using System.Text.Json;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.TimersConfiguration)]
    internal class RetrieveTimersConfig : RetrieveCommonSingleConfig
    {
        public RetrieveTimersConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            // Sets the single header byte used for this request.
            _header = GalbevexProtocol.Header.RetrieveTimers;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var timers = new TimersData();
            // The first two bytes are skipped, so the twenty fixed timers occupy indices 2 to 21.
            int offset = 2;

            timers.AutoArmTime = TcUtility.GetByte(packet, ref offset);
            timers.UserCat2Time = TcUtility.GetByte(packet, ref offset);
            timers.UserCat3Time = TcUtility.GetByte(packet, ref offset);
            timers.UserCat4Time = TcUtility.GetByte(packet, ref offset);
            timers.UserCat5Time = TcUtility.GetByte(packet, ref offset);
            timers.UserCat6Time = TcUtility.GetByte(packet, ref offset);
            timers.UserCat7Time = TcUtility.GetByte(packet, ref offset);
            timers.UserCat8Time = TcUtility.GetByte(packet, ref offset);
            timers.AccessTest = TcUtility.GetByte(packet, ref offset);
            timers.SecureTest = TcUtility.GetByte(packet, ref offset);
            timers.WarningTime = TcUtility.GetByte(packet, ref offset);
            timers.DelayHoldupTime = TcUtility.GetByte(packet, ref offset);
            timers.SuspicionTime = TcUtility.GetByte(packet, ref offset);
            timers.ServiceTime = TcUtility.GetByte(packet, ref offset);
            timers.LocalAlarmReminderTimer = TcUtility.GetByte(packet, ref offset);
            timers.IndividualTestmodeTime = TcUtility.GetByte(packet, ref offset);
            timers.DoorsUnlockTime = TcUtility.GetByte(packet, ref offset);
            timers.TesterEventFlagTime = TcUtility.GetByte(packet, ref offset);
            timers.SirenTime = TcUtility.GetByte(packet, ref offset);
            timers.MainsFailTime = TcUtility.GetByte(packet, ref offset);
            // Each optional timer continues from the running offset, so the length checks must
            // stay in this order.
            if (packet.Length > 20)
                timers.CardToCodeTime = TcUtility.GetByte(packet, ref offset); 
            if (packet.Length > 21)
            {
                // Minimum and maximum area search times are read as a pair under one length check.
                timers.MinAreaSearchTime = TcUtility.GetByte(packet, ref offset);
                timers.MaxAreaSearchTime = TcUtility.GetByte(packet, ref offset);
            }
            // TwinTripTime needs a longer reply than the area search pair.
            if (packet.Length > 23)
                timers.TwinTripTime = TcUtility.GetByte(packet, ref offset);
            return JsonSerializer.Serialize(timers);
        }
    }
}
