/*
 * Turns timers JSON into one configuration frame: the device type's config header, a length byte,
 * then 24 single-byte timer values in a fixed order the panel expects. Each value is written as
 * given, with no scaling or range check.
 */
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using static quadavan.ServiceCore.Shared.TecomProtocol;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;
using System.Text.Json;


namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.TIMER)]
    class SendTimersConfig : SendPanelCommonConfig
    {
        public SendTimersConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override async Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> payload = new List<byte>();

            // Deserializing straight to TimersData means missing JSON properties become zero, and
            // those zeros are sent as is.
            var data = JsonSerializer.Deserialize<TimersData>(configData);
            // The order of these 24 bytes is the wire layout, so reordering them moves values to
            // other timers.
            payload.Add(data.AutoArmTime);
            payload.Add(data.UserCat2Time);
            payload.Add(data.UserCat3Time);
            payload.Add(data.UserCat4Time);
            payload.Add(data.UserCat5Time);
            payload.Add(data.UserCat6Time);
            payload.Add(data.UserCat7Time);
            payload.Add(data.UserCat8Time);
            payload.Add(data.AccessTest);
            payload.Add(data.SecureTest);
            payload.Add(data.WarningTime);
            payload.Add(data.DelayHoldupTime);
            payload.Add(data.SuspicionTime);
            payload.Add(data.ServiceTime);
            payload.Add(data.LocalAlarmReminderTimer); //local Alarm Reminder Timer
            payload.Add(data.IndividualTestmodeTime); //tester reminder time
            payload.Add(data.DoorsUnlockTime);
            payload.Add(data.TesterEventFlagTime);
            payload.Add(data.SirenTime);
            payload.Add(data.MainsFailTime);
            payload.Add(data.CardToCodeTime);
            payload.Add(data.MinAreaSearchTime);
            payload.Add(data.MaxAreaSearchTime);
            payload.Add(data.TwinTripTime);

            var packetPayload = new List<byte>();
            var header = GalbevexProtocol.GetConfigHeader(_deviceType);
            packetPayload.Add((byte)header);
            // The length byte here is always 24.
            packetPayload.Add((byte)payload.Count);
            packetPayload.AddRange(payload);

            // All the timers fit in one packet, so the list holds exactly one frame.
            return new List<byte[]> { packetPayload.ToArray() };
        }
    }
}
