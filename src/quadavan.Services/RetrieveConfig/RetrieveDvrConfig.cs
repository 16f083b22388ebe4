/*
 * Turns a DVR config packet into a DvrData object serialized as JSON. When a stored config already
 * exists, a fresh decode of the packet replaces its contents. The three recording settings held
 * only in the stored copy are kept, and the result is saved through the database context.
 */
using System.Text.Json;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services.RetrieveConfig
{
    [Config(DeviceType.Dvr)]
    internal class RetrieveDvrConfig : RetrieveCommonConfig
    {
        public RetrieveDvrConfig(ICommsConnection commsConnection) : base(commsConnection)
        {
            _header = TecomProtocol.Header.UserDvrConfig;
        }

        protected override string DecodePacket(byte[] packet)
        {
            var _dvrConfig = new DvrData();

            // Fields start at byte 3 and are read in a fixed order, each read moving the offset
            // forward.
            int offset = 3;

            _dvrConfig.Flags = TcUtility.GetByte(packet, ref offset, 0);
            _dvrConfig.InternalIp = TcUtility.GetIpAddress(packet, ref offset);
            // This GetName overload takes the offset by value, so the 32-byte field is skipped by
            // hand on the next line.
            _dvrConfig.ExternalIp = TcUtility.GetName(packet, offset, 32);
            offset += 32;
            _dvrConfig.InternalPort = TcUtility.GetUInt16(packet, ref offset);
            _dvrConfig.ExternalPort = TcUtility.GetUInt16(packet, ref offset);
            _dvrConfig.UserName = TcUtility.GetName(packet, offset, 32);
            offset += 32;
            // The password is the last field, so the offset is not advanced after it.
            _dvrConfig.Password = TcUtility.GetName(packet, offset, 32); 

            return JsonSerializer.Serialize(_dvrConfig);
        }

        protected override void UpdateExistingConfig(byte[] packet, DeviceConfig config)        
        {
            // With no stored config or empty stored data, nothing is merged or saved.
            if (config == null || string.IsNullOrEmpty(config.ConfigData))
                return;

            DvrData _newDvrData = JsonSerializer.Deserialize<DvrData>(config.ConfigData);
            DvrData _dvrData = JsonSerializer.Deserialize<DvrData>(DecodePacket(packet));

            // These settings are not in the packet, so they are copied from the stored config;
            // every other field comes from the panel.
            _dvrData.PreRecordedTime = _newDvrData.PreRecordedTime;
            _dvrData.RecordedVideoDuration = _newDvrData.RecordedVideoDuration;
            _dvrData.UseGPU = _newDvrData.UseGPU;

            config.ConfigData = JsonSerializer.Serialize(_dvrData);

            _dbContext.DeviceConfigs.Update(config);
            _dbContext.SaveChanges();
        }
    }
}
