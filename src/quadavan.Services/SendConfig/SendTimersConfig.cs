using System.Text.Json;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.TimersConfig)]
    internal class SendTimersConfig(ICommsConnection commsConnection) : SendPanelCommonConfig(commsConnection)
    {
        /// <summary>
        /// Encodes every timer into one packet: the header code, a length byte, then one byte per
        /// timer.
        /// </summary>
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var data = new List<byte>();
            var timersData = JsonSerializer.Deserialize<TimersData>(configData);

            // The order of these 24 adds is the wire layout. Inserting, removing or reordering one
            // moves every later timer into the wrong slot and changes the length byte.
            data.Add(timersData.AutoArmTime);           // AUTO_ARM – Auto arm time
            data.Add(timersData.UserCat2Time);          // USER_CAT2 – User test category 2
            data.Add(timersData.UserCat3Time);          // USER_CAT3 – User test category 3
            data.Add(timersData.UserCat4Time);          // USER_CAT4 – User test category 4
            data.Add(timersData.UserCat5Time);          // USER_CAT5 – User test category 5
            data.Add(timersData.UserCat6Time);          // USER_CAT6 – User test category 6
            data.Add(timersData.UserCat7Time);          // USER_CAT7 – User test category 7
            data.Add(timersData.UserCat8Time);          // USER_CAT8 – User test category 8
            data.Add(timersData.AccessTest);            // ACCESS_TEST – Access test category
            data.Add(timersData.SecureTest);            // SECURE_TEST – Secure test category
            data.Add(timersData.WarningTime);            // WARN_TIME – Warning time
            data.Add(timersData.DelayHoldupTime);       // DELAY_HOLDUP – Fixed holdup time
            data.Add(timersData.SuspicionTime);          // SUSPICION – Suspicion time
            data.Add(timersData.ServiceTime);            // SERVICE – Service time
            data.Add(timersData.LocalAlarmReminderTimer); // ALARM_REMINDER – Alarm reminder
            data.Add(timersData.IndividualTestmodeTime); // INDIV_TESTMODE – Individual test
            data.Add(timersData.DoorsUnlockTime);        // UNLOCK – Unlock timer
            data.Add(timersData.TesterEventFlagTime);    // TEVENTFLAG – Tester event flag
            data.Add(timersData.SirenTime);              // SIREN – Siren time
            data.Add(timersData.MainsFailTime);          // MAINSFAIL – Mains fail time
            data.Add(timersData.CardToCodeTime);         // CARD_TO_CODE – Card to code
            data.Add(timersData.MinAreaSearchTime);      // SEARCHAREAMIN – Min area search
            data.Add(timersData.MaxAreaSearchTime);      // SEARCHAREAMAX – Max area search
            data.Add(timersData.TwinTripTime);           // TWIN_DELAY – Twin trip timer

            var payload = new List<byte>();
            var headerCode = GalbevexProtocol.GetConfigHeader(_deviceType);
            payload.Add((byte)headerCode);
            // The length counts only the timer bytes, not the header or the length byte itself. 24
            // timers give a length of 24 and a 26-byte payload.
            payload.Add((byte)data.Count);
            payload.AddRange(data);

            return Task.FromResult<IList<byte[]>>([payload.ToArray()]);
        }
    }
}
