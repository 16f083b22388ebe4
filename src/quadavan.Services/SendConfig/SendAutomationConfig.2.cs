/*
 * Turns an automation record into an 18-byte payload. It holds the device number, trigger and
 * control settings, levels scaled from percentages, a 16-bit stay-on time, time-zone and output
 * fields, and bus, group, app and RAS numbers. A fixed header byte and the payload length come
 * before it, and the single packet is returned as a completed task.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.RetrieveConfig;

namespace quadavan.Services.SendConfig
{
    [Config((ServiceCommon.DeviceType)6)]
    internal class SendAutomationConfig : SendBaseConfig
    {
        public SendAutomationConfig(ICommsConnection commsConnection) : base(commsConnection) { }


        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> cfgData = new List<byte>();

            AutomationData automation = JsonSerializer.Deserialize<AutomationData>(configData);

            //device no
            int devNo = UidHelper.GetDeviceNumber(_msg.DeviceUid);
            cfgData.Add((byte)devNo);

            cfgData.Add(automation.E_Trigger);
            cfgData.Add(automation.ControlFlags);
            cfgData.Add(automation.RampRate);
            // Percentage levels are rescaled against 255 by TcUtility.ConvertFromPercentage before
            // the byte cast, which keeps only the low 8 bits.
            cfgData.Add((byte)TcUtility.ConvertFromPercentage(automation.RampDownToLevel, 255));
            cfgData.Add((byte)TcUtility.ConvertFromPercentage(automation.RampUpToLevel, 255));
            // StayOnFor is sent low byte first, so 300 goes out as 0x2C then 0x01.
            cfgData.Add((byte)automation.StayOnFor);
            cfgData.Add((byte)(automation.StayOnFor >> 8));
            cfgData.Add(automation.TZToDisableTrigger);
            cfgData.Add(automation.TZToActivateTrigger);
            cfgData.Add(automation.E_Output);
            cfgData.Add((byte)TcUtility.ConvertFromPercentage(automation.ResetEventFlagAtLevel, 255));
            cfgData.Add((byte)TcUtility.ConvertFromPercentage(automation.SetEventFlagAtLevel, 255));
            cfgData.Add(automation.ProtocolForZone);
            cfgData.Add(automation.BusNumber);
            cfgData.Add(automation.GroupNumber);
            cfgData.Add(automation.AppNumber);
            cfgData.Add(automation.RasNumber);

            //config header
            List<byte> data = new List<byte>() { 0x75, (byte)cfgData.Count() };
            data.AddRange(cfgData);

            return Task.FromResult((IList<byte[]>)new List<byte[]>() { data.ToArray() });
        }
    }
}
