using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Abp.Dependency;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Events;
using quadavan.Configuration;
using quadavan.DeviceControls;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.Services;

namespace quadavan.Firmware
{
    /// <summary>
    /// The firmware store: an S3 bucket holding the firmware files, their release notes and the
    /// firmware list (a FirmwareRepoJson object). It answers the firmware queue
    /// (FirmwareServiceClient: the firmwares of a type, a firmware file's content in base64) and
    /// the web host's calls. Settings, section S3Firmware: ServiceUrl, BucketName, RepositoryKey
    /// (the firmware list's key), AccessKey, SecretKey, Region.
    /// </summary>
    public class S3ClientService : UmsServiceBase, IS3FirmwareService, ISingletonDependency
    {
        private ILogger _logger => ServiceLogger.Instance.GetLogger();
        private readonly IConfigurationSection _settings;

        public S3ClientService(IAppConfigurationAccessor appConfigurationAccessor)
            : base(RmqIpcConstants.S3FirmwareServiceQueue)
        {
            _settings = appConfigurationAccessor.Configuration.GetSection("S3Firmware");
        }

        private string BucketName => _settings["BucketName"];

        private string RepositoryKey => _settings["RepositoryKey"] ?? "firmware.json";

        private AmazonS3Client CreateClient()
        {
            var config = new AmazonS3Config { ForcePathStyle = true };
            if (!string.IsNullOrEmpty(_settings["ServiceUrl"]))
            {
                config.ServiceURL = _settings["ServiceUrl"];
                config.AuthenticationRegion = _settings["Region"] ?? "us-east-1";
            }
            else if (!string.IsNullOrEmpty(_settings["Region"]))
            {
                config.RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(_settings["Region"]);
            }
            return new AmazonS3Client(new BasicAWSCredentials(_settings["AccessKey"] ?? string.Empty, _settings["SecretKey"] ?? string.Empty), config);
        }

        private async Task<byte[]> ReadObjectAsync(string key)
        {
            using var client = CreateClient();
            using var response = await client.GetObjectAsync(BucketName, key);
            using var content = new MemoryStream();
            await response.ResponseStream.CopyToAsync(content);
            return content.ToArray();
        }

        /// <summary>
        /// The firmwares of the type from the firmware list (every type for Unknown); a beta
        /// firmware only for its beta password. Null when the store cannot be read.
        /// </summary>
        public async Task<List<FirmwareInfo>> GetAvailableFirmwares(FirmwareType firmwareType, string betaPassword)
        {
            try
            {
                var repository = JsonSerializer.Deserialize<FirmwareRepoJson>(await ReadObjectAsync(RepositoryKey));
                return (repository?.firmware_list ?? new List<FirmwareInfo>())
                    .Where(fw => firmwareType == FirmwareType.Unknown || fw.firmware_type == firmwareType)
                    .Where(fw => fw.release_type != FwReleaseType.Beta || (!string.IsNullOrEmpty(betaPassword) && fw.beta_password == betaPassword))
                    .ToList();
            }
            catch (AmazonS3Exception e)
            {
                _logger.LogWarning("Firmware list {key} not read: {message}", RepositoryKey, e.Message);
                return null;
            }
        }

        public Task<List<FirmwareInfo>> GetAvailableFirmwares(FirmwareType firmwareType)
        {
            return GetAvailableFirmwares(firmwareType, null);
        }

        /// <summary>
        /// The text of the release notes that the firmware list names for the firmware file; null
        /// when it names none.
        /// </summary>
        public async Task<string> GetFirmwareReleaseNotes(string firmwarePath)
        {
            var repository = JsonSerializer.Deserialize<FirmwareRepoJson>(await ReadObjectAsync(RepositoryKey));
            var firmware = repository?.firmware_list?.FirstOrDefault(fw => fw.path == firmwarePath);
            if (string.IsNullOrEmpty(firmware?.release_notes))
            {
                return null;
            }
            return Encoding.UTF8.GetString(await ReadObjectAsync(firmware.release_notes));
        }

        /// <summary>
        /// The firmware file's content in base64, as the panel service's upgrade takes it.
        /// </summary>
        public async Task<string> FetchFirmwareContent(string firmwarePath)
        {
            return Convert.ToBase64String(await ReadObjectAsync(firmwarePath));
        }

        protected override async Task OnMessageReceived(object sender, BasicDeliverEventArgs ea)
        {
            string response = string.Empty;
            try
            {
                var json = Encoding.UTF8.GetString(ea.Body.ToArray());
                var msg = JsonSerializer.Deserialize<IpcMsg<object>>(json);
                switch ((IpcFirmwareEvents)msg.Header.MessageType)
                {
                    case IpcFirmwareEvents.IED_FIRMWARE_QUERY:
                        var query = JsonSerializer.Deserialize<IpcMsg<GetAvailableFirmwaresMsg>>(json).Body;
                        var firmwares = await GetAvailableFirmwares(query.FirmwareType, query.BetaPassword);
                        response = firmwares != null ? JsonSerializer.Serialize(firmwares) : string.Empty;
                        break;
                    case IpcFirmwareEvents.IED_FIRMWARE_FETCH:
                        response = await FetchFirmwareContent(JsonSerializer.Deserialize<IpcMsg<string>>(json).Body);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"{this} {ex.Message}");
            }
            finally
            {
                await _rmq.ReplyToClient(ea, response);
            }
        }
    }
}
