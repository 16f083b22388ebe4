/*
 * Encodes an area's JSON settings into one panel record. The record is a 0x31 tag, a length byte
 * and a 23-byte body. The body holds the area number, fixed alert and public flags, exit and entry
 * times, event and reporting settings, the account code, the perimeter area and the preferred
 * camera.
 */
using System.Collections;
using System.Text.Json;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.Area)]
    class SendAreaConfig : SendBaseConfig
    {
        public SendAreaConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Every field is cast to a byte, so only the low 8 bits survive: area number 300 becomes
        /// 44, and OutTZ keeps only its low byte.
        /// </summary>
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            var bytes = new List<byte>();
            var areaData = JsonSerializer.Deserialize<AreaData>(configData);
            var number = UidHelper.GetDeviceNumber(_msg.DeviceUid);

            bytes.Add((byte)number);
            // Null OutTZ and PreferredCamera become 0, so the casts below always have a value.
            areaData!.OutTZ ??= 0x0000;
            areaData!.PreferredCamera ??= 0;

            // Alert Type is C0 default
            bytes.Add(0x00);

            // Public area is C1 default
            bytes.Add(0x00);

            bytes.Add((byte)areaData.ExitTime);
            bytes.Add((byte)areaData.EntryTime);

            // Events (PRM 0-17)
            bytes.Add((byte)areaData.E_Access);
            bytes.Add((byte)areaData.E_Unsealed);
            bytes.Add((byte)areaData.E_Isolate);

            // Reporting Condition (PRM 18-28)
            bytes.Add((byte)areaData.E_SecureAlarm);
            bytes.Add((byte)areaData.E_AccessAlarm);
            bytes.Add((byte)areaData.E_LocalAlarm);
            bytes.Add((byte)areaData.E_Exit);
            bytes.Add((byte)areaData.E_Entry);
            bytes.Add((byte)areaData.E_Warning);
            bytes.Add((byte)areaData.E_Camera);
            bytes.Add((byte)areaData.E_PreAlarm);
            
            bytes.Add((byte)areaData.OutTZ);
            bytes.Add((byte)areaData.AccessTime);
             
            bytes.Add((byte)areaData.E_Siren);
            // The account code goes low byte first: 0x1234 is sent as 0x34, then 0x12.
            bytes.Add((byte)areaData.AccountCode);
            bytes.Add((byte)(areaData.AccountCode >> 8));
            bytes.Add((byte)areaData.PerimeterArea);

            bytes.Add(areaData.PreferredCamera.Value);

            // The length byte counts only the body: 23 bytes here, giving a 25-byte record
            // returned as a single-element list.
            var config = new List<byte> { 0x31, (byte)bytes.Count };
            config.AddRange(bytes);
             
            return Task.FromResult((IList<byte[]>)new List<byte[]>() { config.ToArray() });
        }
    }
}
