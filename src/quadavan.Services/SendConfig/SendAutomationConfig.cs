/*
 * Encodes automation equipment config as an 18-byte payload in a fixed field order, framed with a
 * fixed command code and a length byte of 18, and returns it as one packet. Level fields held as
 * percentages are scaled to a single byte through TcUtility.ConvertFromPercentage with a full
 * scale of 255.
 */
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;
using System.Text.Json;
using quadavan.ServiceCore;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.AutomationEquipment)]
    class SendAutomationConfig : SendBaseConfig
    {
        public SendAutomationConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> payload = new List<byte>();
            // The field order below is the wire order; inserting or moving a field shifts every
            // byte after it and changes the length byte.
            AutomationData data = JsonSerializer.Deserialize<AutomationData>(configData)!;

            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            payload.Add((byte)deviceNumber);
            payload.Add(data.E_Trigger);
            payload.Add(data.ControlFlags);
            payload.Add(data.RampRate);
            payload.Add((byte)TcUtility.ConvertFromPercentage(data.RampDownToLevel, 255));
            payload.Add((byte)TcUtility.ConvertFromPercentage(data.RampUpToLevel, 255));
            // StayOnFor goes out as two bytes, low byte first, so 300 is sent as 0x2C then 0x01;
            // any value above 65535 loses its upper bits.
            payload.Add((byte)data.StayOnFor);
            payload.Add((byte)(data.StayOnFor >> 8));
            payload.Add(data.TZToDisableTrigger);
            payload.Add(data.TZToActivateTrigger);
            payload.Add(data.E_Output);
            payload.Add((byte)TcUtility.ConvertFromPercentage(data.ResetEventFlagAtLevel, 255));
            payload.Add((byte)TcUtility.ConvertFromPercentage(data.SetEventFlagAtLevel, 255));
            payload.Add(data.ProtocolForZone);
            payload.Add(data.BusNumber);
            payload.Add(data.GroupNumber);
            payload.Add(data.AppNumber);
            payload.Add(data.RasNumber);

            List<byte> response = new List<byte>();
            response.Add(0x75);
            response.Add((byte)payload.Count);
            response.AddRange(payload);

            return Task.FromResult<IList<byte[]>>(new List<byte[]> { response.ToArray() });
        }
    }
}
