/*
 * Retrieves DVR records and decodes each into JSON. When a stored config already exists, the new
 * reply replaces it but keeps three values the reply does not carry: pre-recorded time, recorded
 * video duration and the GPU flag.
 */
namespace quadavan.Services.RetrieveConfig;

using System.Text.Json;

using quadavan.Entities;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;

using static quadavan.ServiceCore.Shared.TecomProtocol;

[Config(DeviceType.DVR)]
class RetrieveDvrConfig : RetrieveCommonConfig
{
    public RetrieveDvrConfig(ICommsConnection commsConnection)
        : base(commsConnection)
    {
        _header = Header.DVR_CFG;
    }

    protected override string DecodePacket(byte[] packet)
    {
        var dvr = new DvrData();
        // Layout from offset 3: flags byte, internal IP, 32-byte external address text, two 16-bit
        // ports, 32-byte user name, 32-byte password. GetName takes a fixed offset, so index is
        // advanced by 32 by hand after each text field.
        var index = 3;

        dvr.Flags = TcUtility.GetByte(packet, ref index);
        dvr.InternalIp = TcUtility.GetIpAddress(packet, ref index);
        dvr.ExternalIp = TcUtility.GetName(packet, index, 32);
        index += 32;
        dvr.InternalPort = TcUtility.GetUInt16(packet, ref index);
        dvr.ExternalPort = TcUtility.GetUInt16(packet, ref index);
        dvr.UserName = TcUtility.GetName(packet, index, 32);
        index += 32;
        dvr.Password = TcUtility.GetName(packet, index, 32);

        return JsonSerializer.Serialize(dvr);
    }

    protected override void UpdateExistingConfig(byte[] packet, DeviceConfig config)
    {
        // Does nothing when there is no config or its data is empty.
        if (config is not null && !string.IsNullOrEmpty(config.ConfigData))
        {
            // Retain existing values not retrieved from panel
            var dvrData = JsonSerializer.Deserialize<DvrData>(config.ConfigData);
            // The packet is decoded again, and the three kept values are copied onto the new data
            // before it is saved.
            var newDvrData = JsonSerializer.Deserialize<DvrData>(DecodePacket(packet));
            newDvrData.PreRecordedTime = dvrData.PreRecordedTime;
            newDvrData.RecordedVideoDuration = dvrData.RecordedVideoDuration;
            newDvrData.UseGPU = dvrData.UseGPU;
            config.ConfigData = JsonSerializer.Serialize(newDvrData);

            _dbContext.DeviceConfigs.Update(config);
            _dbContext.SaveChanges();
        }
    }
}
