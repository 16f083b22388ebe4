using System.Text.Json;
using quadavan.Entities;
using quadavan.Services.RetrieveConfig;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Interfaces;
using Microsoft.EntityFrameworkCore;


namespace quadavan.Services.SendConfig
{
    [Config(DeviceType.AreaLink)]
    class SendAreaLinkConfig : SendBaseConfig
    {
        public SendAreaLinkConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
        }

        /// <summary>
        /// Builds one packet of code 0x3D, length 3, then device number, area byte and group byte.
        /// </summary>
        protected override Task<IList<byte[]>> EncodeConfigDataAsync(string configData)
        {
            List<byte> payload = new List<byte>();
            AreaLinkData data = JsonSerializer.Deserialize<AreaLinkData>(configData)!;

            int deviceNumber = UidHelper.GetDeviceNumber(_msg.DeviceUid);

            // Byte 0: Device Number (1-63)
            // Force the byte conversion immediately so payload is clean List<byte>
            payload.Add((byte)deviceNumber);

            // Bytes 1 & 2 depend on whether an Area or an Area Group is assigned 
            if (data.Area > 0)
            {
                // A positive Area takes precedence, and AreaGroup is then sent as 0 whatever it
                // holds.
                payload.Add(data.Area);       // Byte 1: Area Number
                payload.Add((byte)0);      // Byte 2: 0x00
            }
            else
            {
                // Here Area is 0, and the group byte is sent even if it is also 0.
                payload.Add((byte)0);      // Byte 1: 0x00
                payload.Add(data.AreaGroup);  // Byte 2: Area Group Number
            }

            // Assemble the Area Link config message
            List<byte> response = new List<byte>
            {
                0x3D,               // Area Link Config code
                (byte)payload.Count // Length of the payload
            };
            response.AddRange(payload);

            // Example: device 12 linked to area 5 gives 3D 03 0C 05 00.
            return Task.FromResult<IList<byte[]>>(new List<byte[]> { response.ToArray() });

        }
    }
}
