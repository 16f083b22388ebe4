/*
 * Answers two IPC request types by reading the message type from the JSON payload header and
 * dispatching on it. An update request loads the encoded license stored as the Identity of the
 * DB_CONFIG device and decodes it. It caches the still-encoded string only while the license is
 * unexpired and matches this installation; otherwise it removes the cache entry. An info request
 * returns the decoded license text.
 */
using System.Text.Json;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Entities;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCommon;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using quadavan.ServiceCore.Shared;
using System.Text;
using quadavan.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using quadavan.Entities;

namespace quadavan.Services
{
    /// <summary>
    /// Each attribute names one message type this handler serves, matching the cases in
    /// HandleServiceRequestAsync.
    /// </summary>
    [Service(IpcMsgType.UpdateController_Req)]
    [Service(IpcMsgType.GetDeviceInfo_Req)]
    public class LicenseServiceHandler : ServiceBaseHandler, IServiceHandler
    {
        private readonly ILogger _logger;

        public LicenseServiceHandler(IDistributedCache distributedCache, ILogger logger)
        {
            _distributedCache = distributedCache;
            _logger = logger;
        }

        /// <summary>
        /// The payload is deserialized only to read its header; a null result or an unmatched type
        /// yields an empty string.
        /// </summary>
        public Task<string> HandleServiceRequestAsync(byte[] payload)
        {
            var jsonString = Encoding.UTF8.GetString(payload);

            var obj = JsonSerializer.Deserialize<IpcMsg<object>>(jsonString);
            if (obj != null)
            {
                switch ((IpcMsgType)obj.Header.MessageType)
                {
                    case IpcMsgType.UpdateController_Req:
                            return ProcessUpdateLicense();
                    case IpcMsgType.GetDeviceInfo_Req:
                        return ProcessGetLicenseInfo();
                }
            }
            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// When decoding returns null, parsing fails, the license has expired or the installation
        /// differs, the cached license is removed rather than left stale.
        /// </summary>
        private async Task<string> ProcessUpdateLicense()
        {
            var licenceInfo = await LoadLicenseInfo();
            var licenceInfoStr = CryptoPrivate.DecodeWmsPlusLicense(licenceInfo);

            if (licenceInfoStr != null)
            {
                try
                {
                    var info = JsonSerializer.Deserialize<LicenceInfoDto>(licenceInfoStr);
                    var installationId = CryptoPrivate.GetInstallationId();

                    // Expiry must be strictly after local now.
                    if (info != null && info.LicenseExpiry > DateTime.Now && installationId == info.InstallationId)
                    {
                        // adjust cache expiration to be later than license expiration
                        var ticksOffest = info.LicenseExpiry.Ticks - DateTime.Now.Ticks + 3600000000L;
                        // The added 3,600,000,000 ticks are 360 seconds, so a license expiring in
                        // two hours gets an entry lasting 2 h 6 min.
                        await _distributedCache.SetStringAsync(ServiceDistnConsts.WmsPlusLicenseKey, licenceInfo, new DistributedCacheEntryOptions
                        {
                            AbsoluteExpirationRelativeToNow = TimeSpan.FromTicks(ticksOffest)
                        });
                    }
                    else
                    {
                        await _distributedCache.RemoveAsync(ServiceDistnConsts.WmsPlusLicenseKey);
                    }
                }
                catch (JsonException e)
                {
                    _logger.LogError($"ProcessUpdateLicense failed, invalid license {e.Message}");
                    await _distributedCache.RemoveAsync(ServiceDistnConsts.WmsPlusLicenseKey);
                }
                
            }
            else
            {
                await _distributedCache.RemoveAsync(ServiceDistnConsts.WmsPlusLicenseKey);
            }
            return string.Empty;
        }

        /// <summary>
        /// Gives null when no DB_CONFIG device exists; each call opens its own context and disposes
        /// it on return.
        /// </summary>
        private async Task<string?> LoadLicenseInfo()
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            return await db.Devices.Where(d => d.Type == DeviceType.DB_CONFIG).Select(d => d.Identity).FirstOrDefaultAsync();
        }

        /// <summary>
        /// No expiry or installation check is done here, and the cache is not touched.
        /// </summary>
        private async Task<string?> ProcessGetLicenseInfo()
        {
            var licenceInfo = await LoadLicenseInfo();

            return CryptoPrivate.DecodeWmsPlusLicense(licenceInfo);
        }
    }
}
