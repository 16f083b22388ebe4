/*
 * Coordinates panel servers and license state through a distributed cache, and answers IPC
 * requests that arrive as message-queue deliveries. Start optionally clears the registration keys,
 * then begins a one-shot timer cycle: each run refreshes or re-checks the license, prunes panel
 * servers whose heartbeat entry is missing or stale, and re-arms the timer for 50 seconds later.
 * Incoming messages are decoded to read their type and, unless licensed or one of six listed
 * types, are answered with "NotLicensed"; the rest go to a handler from ServiceFactory, or to the
 * local RetrieveDataSync lock. The fields _isLicensed and _previousLicenseCheck are shared between
 * the timer path and the message path. A ServiceInProgress cache key marks a running server check.
 */
using Abp.Domain.Uow;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Events;
using System.Text;
using System.Text.Json;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using ReportCode = quadavan.ServiceCore.Shared.ErrorCode;

namespace quadavan.Services
{
    /// <summary>
    /// Registered through the base class with supportMultiple set to false and a
    /// "servicedistribution.*" binding key; OnMessageReceived is its entry point for deliveries.
    /// </summary>
    public class ServiceDistribution : UmsService, IServiceDistribution
    {
        /// <summary>
        /// Result of IsLicenseValid. _nextLicenseCheck is set only when the license has not
        /// expired, and _event only when the license is missing or expired.
        /// </summary>
        public class LicenseValidationData
        {
            public bool _isLicenseValid;
            public long? _nextLicenseCheck;
            public EventCode? _event;
            public int _controllerLicensed;
        }

        private readonly IDistributedCache _distributedCache;
        private readonly IServiceResourceManager _serviceResourceManager;
        private readonly ILogger<ServiceDistribution> _logger;
        private Timer _checkServerTimer;
        /// <summary>
        /// Ticks of the last successful license check. Zero means none yet, which makes each timer
        /// run call UpdateLicenseAsync instead of CheckLicenseAsync.
        /// </summary>
        private long _previousLicenseCheck = 0;
        private bool _isLicensed = false;
        /// <summary>
        /// Consecutive timer runs that found ServiceInProgress already set; see
        /// CheckControllerServers.
        /// </summary>
        private int _busyCount;
        private readonly long _startupTicks;

        public ServiceDistribution(IDistributedCache distributedCache, IServiceResourceManager serviceResourceManager,
            ILogger<ServiceDistribution> logger) : base("quadavan.ServiceDistribution", supportMultiple: false, bindingKey: "servicedistribution.*")
        {
            _distributedCache = distributedCache;
            _serviceResourceManager = serviceResourceManager;
            _logger = logger;
			_startupTicks = DateTime.Now.Ticks;
            // Hands this service's logger to the shared ServiceLogger instance.
            ServiceLogger.Instance.RegisterLogger(_logger);
        }

        public void Start(bool initialiseCache)
        {
            // With initialiseCache, every controller and heartbeat key named in the cached server
            // list is deleted before the list keys themselves, because the list is the only record
            // of which keys exist.
            if (initialiseCache)
            {
                // Remove existing keys
                string? strCachedServerList = _distributedCache.GetString(ServiceDistnConsts.RegisteredPanelServers);
                if (strCachedServerList != null)
                {
                    List<int> controllers = new List<int>();
                    List<ControllerServerInfo> serverInfoList = JsonSerializer.Deserialize<List<ControllerServerInfo>>(strCachedServerList);
                    foreach (var server in serverInfoList)
                    {
                        foreach (var controller in server.Controllers)
                        {
                            // The same key pattern is used by RemoveControllers; both must stay in
                            // step.
                            _distributedCache.Remove($"RegisteredController_{controller}");
                        }

                        _distributedCache.Remove(ServiceDistnHelper.GetPanelServerQueue(server.ServerId));
                    }
                }

                _distributedCache.Remove(ServiceDistnConsts.RegisteredPanelServers);
                _distributedCache.Remove(ServiceDistnConsts.RegisteredEventServers);
                _distributedCache.Remove(ServiceDistnConsts.ServiceInProgress);
            }

            // Due time 0 and period 0 fire once at once with no periodic repeat. Each run re-arms
            // the timer itself at its end.
            _checkServerTimer = new Timer(OnTimerActivated, null, 0, 0);
            OnTimerActivated(null);
        }

        private void OnTimerActivated(object state)
        {
            // The timer callback returns immediately; the work runs on the thread pool. The Change
            // call at the end is reached only if the awaits before it complete without throwing.
            Task.Run(async () =>
            {
                // First check and update the license
                if (_previousLicenseCheck == 0)
                {
                    await UpdateLicenseAsync();
                }
                else if ((System.DateTime.Now.Ticks - _previousLicenseCheck) / TimeSpan.TicksPerMillisecond >
                    300000)
                {
                    _isLicensed = await CheckLicenseAsync();
                }

                await CheckControllerServers();

                // Next run in 50 seconds, again one-shot, so the timer never starts a run while
                // the previous one is still being scheduled.
                _checkServerTimer.Change(50000, 0);
            });
        }

        /// <summary>
        /// Sends a body-less UpdateLicense request to the factory's handler and ignores its reply,
        /// then re-reads the cached license. If the factory returns null, nothing changes and
        /// _previousLicenseCheck stays as it was.
        /// </summary>
        private async Task UpdateLicenseAsync()
        {
            IServiceHandler? trafficHandler = ServiceFactory.Instance.CreateServiceHandler(IpcMsgType.UpdateLicense, _distributedCache, _logger);
            if (trafficHandler != null)
            {
                IpcMsg<object> request = new IpcMsg<object>((int)IpcMsgType.UpdateLicense);
                string serialized = JsonSerializer.Serialize(request);
                byte[] requestOut = System.Text.Encoding.UTF8.GetBytes(serialized);
                var result = await trafficHandler.HandleServiceRequestAsync(requestOut );
                _isLicensed = await CheckLicenseAsync();
            }
        }

        /// <summary>
        /// Every delivery gets a reply from the finally block. result stays an empty string when
        /// the body cannot be parsed, the type has no handler, or an exception is thrown.
        /// </summary>
        protected override async Task OnMessageReceived(object sender, BasicDeliverEventArgs ea)
        {
            string result = string.Empty;
            IpcMsgType msgType = IpcMsgType.None;
            try
            {
                string strRequest = System.Text.Encoding.UTF8.GetString(ea.Body.ToArray());
                IpcMsg<object>? request = JsonSerializer.Deserialize<IpcMsg<object>>(strRequest);

                if (request != null)
                {
                    // msgType stays None if deserialization throws before this point, and None is
                    // what goes into the reply header.
                    msgType = (IpcMsgType)request.Header.MessageType;

                    _logger.LogInformation($"{this} OnMessageReceived {msgType} tag: {ea.DeliveryTag}");

                    // Only CheckController and GetDiagnosticsInfo try to refresh an unlicensed
                    // state before the gate below. Other types rely on the timer or on an
                    // UpdateLicense message.
                    if ((msgType == IpcMsgType.CheckController || msgType == IpcMsgType.GetDiagnosticsInfo) && !_isLicensed) await UpdateLicenseAsync();

                    // These six types pass even without a license, so UpdateLicense can install
                    // one and system or version queries still work.
                    if (_isLicensed || msgType == IpcMsgType.CheckTokenResp || msgType == IpcMsgType.UpdateLicense ||
                                        msgType == IpcMsgType.GetSystemInfo || msgType == IpcMsgType.VerifyPanelByTuid ||
                                        msgType == IpcMsgType.GetControllerComponentVersions)
                    {
                        // RetrieveDataSync is handled here, against the cache, not through
                        // ServiceFactory.
                        if (msgType == IpcMsgType.RetrieveDataSync)
                        {
                            result = await ProcessRetrieveDataSync(ea.Body.ToArray());
                        }
                        else
                        {
                            IServiceHandler? trafficHandler = ServiceFactory.Instance.CreateServiceHandler(msgType, _distributedCache, _logger);
                            if (trafficHandler != null)
                            {
                                _logger.LogInformation($"{this} HandleServiceRequestAsync {msgType}");
                                result = await trafficHandler.HandleServiceRequestAsync(ea.Body.ToArray());
                                if (msgType == IpcMsgType.UpdateLicense)
                                {
                                    // Re-reads the license right after the handler has run, so
                                    // later messages see the new state without waiting for the
                                    // timer.
                                    _isLicensed = await CheckLicenseAsync();
                                }
                                else if (msgType == IpcMsgType.CheckTokenResp && !_isLicensed)
                                {
                                    // CheckTokenResp is still processed while unlicensed, but its
                                    // reply is replaced by "NotLicensed".
                                    result = "NotLicensed";
                                }
                            }
                            else
                            {
                                _logger.LogError($"{this} invalid message type {msgType}");
                            }
                        }
                    }
                    else
                    {
                        result = "NotLicensed";
                    }
                }
                else
                {
                    _logger.LogError($"{this} invalid request message");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"{this} {ex.Message}");
            }
            finally
            {
                var replyProperties = new RabbitMQ.Client.BasicProperties(ea.BasicProperties) { Headers = new Dictionary<string, object>() };
                replyProperties.Headers.Add("RequestMessageType", (int)msgType);
                // Sends result back to the caller of the delivery; an empty string signals
                // failure.
                _rmq.ReplyToClient(ea, result);
                _logger.LogDebug($"{this} OnMessageReceived acked tag: {ea.DeliveryTag}");
            }
        }

        /// <summary>
        /// Acts as a timed lock keyed by KeyTask, whose value is the tick count of the lock's
        /// start. On Start: if no entry exists, it stores now and returns OK. If an entry is 30 s
        /// old, it returns ErrorCachingInProgress. If an entry is 90 s old, past the 60000 ms
        /// limit, it is taken over and OK is returned. Any other command deletes the key. The reply
        /// is a header only, with the request's message type.
        /// </summary>
        private async Task<string> ProcessRetrieveDataSync(byte[] payload)
        {
            string strRequest = System.Text.Encoding.UTF8.GetString(payload);
            IpcMsg<InProgressMsg>? request = JsonSerializer.Deserialize<IpcMsg<InProgressMsg>>(strRequest);

            MsgHeader response = new MsgHeader() { MessageType = request.Header.MessageType, ReturnError = (int)ReportCode.OK };
            if (request.Body.Command == InProgressCommand.Start)
            {
                string val = await _distributedCache.GetStringAsync(request.Body.KeyTask);
                if (string.IsNullOrEmpty(val))
                {
                    await _distributedCache.SetStringAsync(request.Body.KeyTask, $"{System.DateTime.Now.Ticks}");
                }
                else
                {
                    // long.Parse throws on a non-numeric cached value; the exception propagates to
                    // OnMessageReceived's catch, which then replies with an empty string.
                    long ticksCached = long.Parse(val);
                    if ((DateTime.Now.Ticks - ticksCached) / TimeSpan.TicksPerMillisecond > 60000)
                    {
                        // Timed out...
                        await _distributedCache.SetStringAsync(request.Body.KeyTask, $"{System.DateTime.Now.Ticks}");
                    }
                    else
                    {
                        response.ReturnError = (int)ReportCode.ErrorCachingInProgress;
                    }
                }
            }
            else
            {
                await _distributedCache.RemoveAsync(request.Body.KeyTask);
            }
            return JsonSerializer.Serialize(response);
        }

        /// <summary>
        /// Raises nothing unless _isLicensed is true. Callers assign _isLicensed only after
        /// CheckLicenseAsync returns, so this sees the previous state: licensed to expired raises
        /// LicenseExpired, while an already unlicensed service stays silent.
        /// </summary>
        private async Task RaiseLicenseEventAsync(EventCode eventCode)
        {
            if (_isLicensed)
            {
                Device device = await ServiceDistnHelper.GetSystemInfo();
                EventCosInfo eventInfo = new EventCosInfo();
                eventInfo.DeviceUid = device.DeviceUid;
                eventInfo.EventCode = eventCode;
                eventInfo.EventInfoData = new EventInfoData();
                eventInfo.EventInfoData.DeviceInfo = device.Name;
                await EventServiceClient.RaiseEventAsync(eventInfo, false);
            }
        }

        /// <summary>
        /// Returns null when the Tenant_WmsPlus entry is missing or empty, or when
        /// DecodeWmsPlusLicense returns null. Otherwise it returns the decoded JSON as a
        /// LicenceInfoDto.
        /// </summary>
        public static async Task<LicenceInfoDto> GetLicenseInfoFromCache(IDistributedCache distributedCache)
        {
            // Validate the license 
            string? license = await distributedCache.GetStringAsync("Tenant_WmsPlus");
            LicenseValidationData licRes = new LicenseValidationData();
            if (!string.IsNullOrEmpty(license))
            {
                string? encodedLicense = CryptoPrivate.DecodeWmsPlusLicense(license);
                if (encodedLicense != null)
                {
                    return JsonSerializer.Deserialize<LicenceInfoDto>(encodedLicense);
                }
            }

            return null;
        }

        /// <summary>
        /// Valid means the expiry is later than now and, when system info is available, the product
        /// version parsed from QuadavanVersion is not above the license version. A version mismatch
        /// makes the license invalid without setting _event.
        /// </summary>
        public static async Task<LicenseValidationData> IsLicenseValid(IDistributedCache distributedCache, IServiceResourceManager serviceResourceManager)
        {
            LicenseValidationData ret = new LicenseValidationData();
            LicenceInfoDto? licInfo = await GetLicenseInfoFromCache(distributedCache);
            if (licInfo != null)
            {
                ret._isLicenseValid = licInfo.LicenseExpiry > System.DateTime.Now;
                ret._controllerLicensed = ServiceDistnHelper.ParseControllerLicensed(licInfo);
                if (ret._isLicenseValid)
                {
                    // Becomes _previousLicenseCheck in CheckLicenseAsync; the timer compares its
                    // elapsed time against 300000.
                    ret._nextLicenseCheck = System.DateTime.Now.Ticks;

                    // Give it a 5 minutes grace period
                    TimeSpan remainder = TimeSpan.FromTicks(licInfo.LicenseExpiry.Ticks - DateTime.Now.Ticks);
                    if (remainder.TotalMilliseconds < 300000)
                    {
                        // Close to expiry the stored value is moved earlier. Example: with 120000
                        // ms remaining, 300000 - 120000 = 180000 is subtracted from the tick
                        // value.
                        ret._nextLicenseCheck -= (300000 - (long)remainder.TotalMilliseconds);
                    }

                    // And also check if license version is compatible with UMS+ version
                    SystemInfoDto sysInfo = serviceResourceManager.GetQuadavanSystemInfo();
                    if (sysInfo != null)
                    {
                        // A license without LicVer is compared as version "2.0"; this also writes
                        // "2.0" into the returned object.
                        if (string.IsNullOrEmpty(licInfo.LicVer)) licInfo.LicVer = "2.0"; // for now handle old license
                        int licVer = UidHelper.ParseLicenseVersion(licInfo.LicVer);
                        int umsVer = UidHelper.ParseLicenseVersion(sysInfo.QuadavanVersion);
                        ret._isLicenseValid = umsVer <= licVer;
                    }
                }
                else
                {
                    ret._event = EventCode.LicenseExpired;
                }
            }
            else
            {
                ret._event = EventCode.InvalidLicense;
            }

            return ret;
        }

        /// <summary>
        /// Returns validity for the caller to store in _isLicensed. Raises an event for a missing
        /// or expired license and, for expiry only, also notifies tenant 1.
        /// </summary>
        private async Task<bool> CheckLicenseAsync()
        {
            _logger.LogInformation("Processing CheckLicense +++");

            LicenseValidationData licRes = await IsLicenseValid(_distributedCache, _serviceResourceManager);
            // Only a non-expired license advances _previousLicenseCheck. If no license exists at
            // startup the value stays 0, and each 50 s timer run calls UpdateLicenseAsync again.
            if (licRes._nextLicenseCheck.HasValue)
            {
                _previousLicenseCheck = licRes._nextLicenseCheck.Value;
            }

            if (licRes._event != null)
            {
                await RaiseLicenseEventAsync(licRes._event.Value);

                if (licRes._event == EventCode.LicenseExpired)
                {
                    // Notify user
                    await NotificationServiceClient.NotifyLicenseChangedAsync(tenantId: 1);
                }
            }

            return licRes._isLicenseValid;
        }

        /// <summary>
        /// Marks offline any registered panel server whose heartbeat entry, a tick count, is
        /// missing or older than 120000 ms (2 minutes). It removes that server's heartbeat key,
        /// rewrites the server list, and deletes the registration keys of that server's
        /// controllers.
        /// </summary>
        private async Task CheckControllerServers()
        {
            _logger.LogInformation("CheckControllerServers called");

            string serviceInProgress = await _distributedCache.GetStringAsync(ServiceDistnConsts.ServiceInProgress);
            if (serviceInProgress != null)
            {
                _busyCount++;
                // A stuck flag is tolerated for two runs and cleared on the third. Counts 1 and 2
                // return early; at 3 the flag is removed and the check goes ahead.
                if (_busyCount > 2)
                {
                    // This happens when the service fails to continue properly
                    _busyCount = 0;
                    await _distributedCache.RemoveAsync(ServiceDistnConsts.ServiceInProgress);
                }
                else
                {
                    _logger.LogError($"{ServiceDistnConsts.ServiceInProgress} {_busyCount}");
                    return;
                }
            }

            _busyCount = 0;

            try
            {
                _logger.LogDebug("Processing CheckControllerServers...");
                // Set before reading the list so a run that finds it set backs off, and cleared
                // after the try block even when processing failed.
                await _distributedCache.SetStringAsync(ServiceDistnConsts.ServiceInProgress, "1");

                List<ControllerServerInfo>? serverInfoList = new List<ControllerServerInfo>(await GetServerListAsync());
                List<ControllerServerInfo> serverInfoListToRemove = new List<ControllerServerInfo>();
                List<int> controllers = new List<int>();

                foreach (var server in serverInfoList)
                {
                    // Check panel server alive
                    string cachedTicksStrHb = await _distributedCache.GetStringAsync(ServiceDistnHelper.GetPanelServerQueue(server.ServerId));
                    bool isOffline = cachedTicksStrHb == null;
                    if (!isOffline)
                    {
                        // A non-numeric heartbeat makes Convert throw, and the catch below
                        // abandons the whole pass, including the removals.
                        long cachedTicksHb = Convert.ToInt64(cachedTicksStrHb);
                        isOffline = (DateTime.Now.Ticks - cachedTicksHb) > 120000 * TimeSpan.TicksPerMillisecond;
                        _logger.LogDebug($"Server status cached age {(DateTime.Now.Ticks - cachedTicksHb) / TimeSpan.TicksPerMillisecond}ms");
                    }

                    if (isOffline)
                    {
                        serverInfoListToRemove.Add(server);
                        _logger.LogWarning($"Detected server {server.ServerId} offline");
                    }
                    else
                    {
                        _logger.LogInformation($"Detected server {server.ServerId} online");
                    }
                }

                foreach (var server in serverInfoListToRemove)
                {
                    controllers.AddRange(server.Controllers.ToList());
                    await _distributedCache.RemoveAsync(ServiceDistnHelper.GetPanelServerQueue(server.ServerId));
                    serverInfoList.Remove(server);
                }

                // The list is rewritten only when a server was dropped, so a pass with every
                // server online writes nothing.
                if (serverInfoListToRemove.Count > 0)
                {
                    await _distributedCache.SetStringAsync(ServiceDistnConsts.RegisteredPanelServers, JsonSerializer.Serialize(serverInfoList));
                }

                if (controllers.Count > 0)
                {
                    await RemoveControllers(controllers);
                }

            }
            catch (Exception serErr)
            {
                _logger.LogError($"Failed to process CheckControllerServers {serErr.Message}");
            }

            await _distributedCache.RemoveAsync(ServiceDistnConsts.ServiceInProgress);

        }

        /// <summary>
        /// Returns an empty list when the key is absent; callers never get null for a missing key.
        /// </summary>
        private async Task<IList<ControllerServerInfo>> GetServerListAsync()
        {
            string strCachedServerList = await _distributedCache.GetStringAsync(ServiceDistnConsts.RegisteredPanelServers);
            if (strCachedServerList != null)
            {
                return JsonSerializer.Deserialize<List<ControllerServerInfo>?>(strCachedServerList);
            }
            else
            {
                return new List<ControllerServerInfo>();
            }
        }

        private async Task RemoveControllers(IList<int> controllers)
        {
            foreach (var id in controllers)
            {
                await _distributedCache.RemoveAsync($"RegisteredController_{id}");
                _logger.LogInformation("Clear RegisteredControllerPrefix_{id} entry", id);
            }
        }

        /// <summary>
        /// For each registered server, asks the helper for controllers that are not yet registered
        /// for that server's queue and, if any are found, transfers them to that queue.
        /// </summary>
        private async Task DistributeControllers()
        {
            IList<ControllerServerInfo> serverInfoList = await GetServerListAsync();

            foreach (var server in serverInfoList)
            {
                string serverQueue = ServiceDistnHelper.GetPanelServerQueue(server.ServerId);
                IList<PanelData> panelDataList = await ServiceDistnHelper.GetUnRegisteredControllersAsync(_distributedCache, serverQueue);
                if (panelDataList.Count > 0)
                {
                    await PanelCommsServiceClient.TransferControllers(ServiceDistnHelper.GetPanelServerQueue(server.ServerId), panelDataList);
                }
            }
        }
    }
}
