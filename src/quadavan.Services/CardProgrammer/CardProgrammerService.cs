/*
 * Runs one worker per card programmer connected over a WebSocket and routes card and settings
 * commands to it. AddSocket reads the first message through ValidateConnection: it decrypts it
 * with the shared key, fetches configuration by API key and returns the programmer's uid. A new
 * CardProgrammerWorker is then stored under that uid, and any worker already there is cancelled.
 * Every command method looks up the worker by uid and turns a missing worker or a thrown exception
 * into a result code. When a worker raises TaskCompleted, Worker_TaskCompleted drops its map
 * entry.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Abp.Dependency;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using quadavan.DeviceControls.Dtos;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;

namespace quadavan.CardProgrammer
{
    /// <summary>
    /// Payload of the first, encrypted message a programmer sends, deserialized from JSON in
    /// ValidateConnection.
    /// </summary>
    public class CardProgrammerConnect
    {
        public string? ApiKey { get; set; }
    }

    public class CardProgrammerService : ICardProgrammer, ISingletonDependency
    {
        /// <summary>
        /// Integer result codes returned to callers; 1 means success, and the others mark a missing
        /// worker, a caught exception or a WebSocket failure.
        /// </summary>
        private const int SCP_RESULT_INTERFACE_OK = 1;
        private const int SCP_RESULT_COMMS_ERROR = 49;
        private const int SCP_RESULT_WEBSOCKET_ERROR = 53;
        private const int SCP_RESULT_NOT_EXIST = 54;

        private readonly ILogger<CardProgrammerService> _logger;
        private readonly IDistributedCache _distributedCache;
        /// <summary>
        /// Decryption key shared by every connection; each AddSocket call with a non-null resKey
        /// replaces it before validating its own socket.
        /// </summary>
        private byte[]? _encKey;
        /// <summary>
        /// Maps a programmer uid to its active worker; AddSocket keeps at most one entry per uid by
        /// cancelling and removing the old one first.
        /// </summary>
        private ConcurrentDictionary<string, IProgrammerComms> _workerTasks = new ConcurrentDictionary<string, IProgrammerComms>();

        public CardProgrammerService(ILogger<CardProgrammerService> logger, IDistributedCache distributedCache)
        {
            _logger = logger;
            _distributedCache = distributedCache;
        }

        public async Task AddSocket(WebSocket webSocket, TaskCompletionSource<object> tcs, string resKey)
        {
            //key
            if (resKey != null)
            {
                // Builds a 32-byte key from the UTF-8 bytes of resKey, copying resKey.Length
                // bytes.
                _encKey = new byte[32];
                Array.Copy(Encoding.UTF8.GetBytes(resKey), _encKey, resKey.Length);
            }

            //validate connection
            var scpUid = await ValidateConnection(webSocket);
            // A null or empty uid means validation failed or the programmer is disabled, so no
            // worker is created.
            if (!string.IsNullOrEmpty(scpUid))
            {
                // A reconnecting programmer replaces its old worker: the old entry is removed and
                // its task cancelled before the new one is added.
                if (_workerTasks.ContainsKey(scpUid))
                {
                    _workerTasks.TryRemove(scpUid, out IProgrammerComms? existProgrammerHandler);
                    if (existProgrammerHandler != null)
                    {
                        existProgrammerHandler.CancelTask();
                    }
                }
                var newProgrammerHandler = new CardProgrammerWorker(scpUid, _logger, webSocket, _encKey, tcs);
                // The handler is attached before the worker is published in the map, so its
                // completion always comes back to Worker_TaskCompleted.
                newProgrammerHandler.TaskCompleted += Worker_TaskCompleted;
                _workerTasks.TryAdd(scpUid, newProgrammerHandler);
            }
            else
            {
                // Completes the caller's awaited source with false when the connection was
                // rejected.
                tcs.SetResult((false));
            }
        }

        /// <summary>
        /// Removes the finished worker from the map. Only the entry that still holds this worker is
        /// removed, so a newer worker registered under the same uid is kept.
        /// </summary>
        private void Worker_TaskCompleted(object? sender, ScpEventArgs e)
        {
            _logger.LogInformation("Card programer comms ended {id}", e.ScpUid);
            // The KeyValuePair overload of Remove deletes only when both uid and worker match.
            if (sender is IProgrammerComms programmerHandler
                && ((ICollection<KeyValuePair<string, IProgrammerComms>>)_workerTasks).Remove(new KeyValuePair<string, IProgrammerComms>(e.ScpUid, programmerHandler)))
            {
                programmerHandler.CancelTask();
            }
         }

        //websocket
        private  async Task<string?> ValidateConnection(WebSocket webSocket)
        {
            // Only one receive of up to 4 KB is read; the connection message is expected to fit in
            // it.
            var buffer = new byte[1024 * 4];
            try
            {
                var res = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (!res.CloseStatus.HasValue)
                {
                    string? connectionMsg = System.Text.Encoding.UTF8.GetString(buffer);
                    // GetString decodes the whole buffer, so the unused zero bytes after the
                    // message are trimmed off before Base64 decoding.
                    connectionMsg = connectionMsg?.Trim('\0');
                    if (!string.IsNullOrEmpty(connectionMsg))
                    {
                        // Expected chain: Base64 text, then ciphertext decrypted with _encKey,
                        // then UTF-8 JSON of CardProgrammerConnect.
                        var recvMsg = Convert.FromBase64String(connectionMsg);
                        if (recvMsg != null)
                        {
                            var connectByte = CryptoHelper.Decrypt(recvMsg, _encKey);
                            if (connectByte != null)
                            {
                                var jsonStr = Encoding.UTF8.GetString(connectByte);
                                _logger.LogInformation("Websocket received connection message");

                                var connectMessage = JsonSerializer.Deserialize<CardProgrammerConnect>(jsonStr);
                                var apikeyCache = await _distributedCache.GetAsync($"apikey_{connectMessage!.ApiKey}");

                                //connected, get settings from rest api
                                var configData = await DataServiceClient.GetCardProgrammerDataAsync(connectMessage.ApiKey!);
                                if (!string.IsNullOrEmpty(configData))
                                {
                                    byte[] configByte = System.Text.Encoding.UTF8.GetBytes(configData);
                                    var programmerConnection = JsonSerializer.Deserialize<ScpDataInfo>(configData);
                                    if (programmerConnection != null)
                                    {
                                        // The configuration JSON is sent back as a plain text
                                        // frame whenever it parses, even when the programmer turns
                                        // out to be disabled.
                                        await webSocket.SendAsync(new ArraySegment<byte>(configByte), WebSocketMessageType.Text, true, CancellationToken.None);
                                        // Only an explicit Enabled of true yields a uid; null or
                                        // false falls through to return null.
                                        if (programmerConnection.Enabled!=null && programmerConnection.Enabled.Value)
                                        {
                                            return programmerConnection.DeviceUid;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Bad Base64, a decryption or JSON failure, a service error or a socket error all
                // end here and make validation return null.
                _logger.LogWarning("SCP.ValidateConnection failed " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Only the WebSocket error code is logged; other codes pass through unchanged.
        /// </summary>
        private void HandleResult(string scpUid, int result)
        {
            if(result == SCP_RESULT_WEBSOCKET_ERROR)
            {
                _logger.LogWarning("SCP.HandleResult WebSocketError");
            }
        }
     
        /// <summary>
        /// Returns 54 when no worker is registered for scpUid, 49 when the call throws, and
        /// otherwise the worker's own code.
        /// </summary>
        public async Task<int> WriteCardAsync(string scpUid, int format, int siteCode, int cardNumber, bool forcedOverwrite = false)
        {
            int result = SCP_RESULT_NOT_EXIST;
            if (_workerTasks.ContainsKey(scpUid))
            {
                try
                {
                    // If the entry disappears between ContainsKey and the indexer, the resulting
                    // exception is caught below and reported as 49.
                    result = await _workerTasks[scpUid].WriteCardAsync(format, siteCode, cardNumber, forcedOverwrite);
                    HandleResult(scpUid, result);
                }
                catch (Exception ex)
                {
                    result = SCP_RESULT_COMMS_ERROR;
                    _logger.LogError("WriteCardAsync failed " + scpUid + ": " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Same lookup and result-code pattern as WriteCardAsync: 54 for an unknown uid, 49 on
        /// exception.
        /// </summary>
        public async Task<int> BlankCardAsync(string scpUid)
        {
            int result = SCP_RESULT_NOT_EXIST;
            if (_workerTasks.ContainsKey(scpUid))
            {
                try
                {
                    result = await _workerTasks[scpUid].BlankCardAsync();
                    HandleResult(scpUid, result);
                }
                catch (Exception ex)
                {
                    result = SCP_RESULT_COMMS_ERROR;
                    _logger.LogError("BlankCardAsync failed " + scpUid + ": " + ex.Message);
                }
            }
            return result;
        }
        /// <summary>
        /// Forwards a cancel to the programmer's worker, using the same 54 and 49 fallbacks.
        /// </summary>
        public async Task<int> CancelOperationAsync(string scpUid)
        {
            int result = SCP_RESULT_NOT_EXIST;
            if (_workerTasks.ContainsKey(scpUid))
            {
                try
                {
                    result = await _workerTasks[scpUid].CancelOperationAsync();
                    HandleResult(scpUid, result);
                }
                catch(Exception ex)
                {
                    result = SCP_RESULT_COMMS_ERROR;
                    _logger.LogError("CancelOperationAsync failed " + scpUid + ": " + ex.Message);
                }
            }
            return result;
        }
        public async Task<int> OverwriteCardAsync(string scpUid)
        {
            int result = SCP_RESULT_NOT_EXIST;
            if (_workerTasks.ContainsKey(scpUid))
            {
                try
                {
                    result = await _workerTasks[scpUid].OverwriteCardAsync();
                    HandleResult(scpUid, result);
                }
                catch (Exception ex)
                {
                    result = SCP_RESULT_COMMS_ERROR;
                    _logger.LogError("OverwriteCardAsync failed " + scpUid + ": " + ex.Message);
                }
            }
            return result;
        }
        /// <summary>
        /// The target programmer is taken from the DTO's DeviceUid rather than from a separate
        /// parameter.
        /// </summary>
        public async Task<int> WriteReaderConfigCardAsync(WriteConfigCardDto writeCardControlDto)
        {
            int result = SCP_RESULT_NOT_EXIST;
            var scpUid = writeCardControlDto.DeviceUid;
            if (_workerTasks.ContainsKey(scpUid))
            {
                try
                {
                    result = await _workerTasks[scpUid].WriteReaderConfigCardAsync(writeCardControlDto);
                    HandleResult(scpUid, result);
                }
                catch(Exception ex)
                {
                    result = SCP_RESULT_COMMS_ERROR;
                    _logger.LogError("WriteReaderConfigCardAsync failed " + scpUid + ": " + ex.Message);
                }
            }
            return result;
        }
        public async Task<int> WriteDefaultConfigCardAsync(string scpUid)
        {
            int result = SCP_RESULT_NOT_EXIST;
            if (_workerTasks.ContainsKey(scpUid))
            {
                try
                {
                    result = await _workerTasks[scpUid].WriteDefaultConfigCardAsync();
                    HandleResult(scpUid, result);
                }
                catch (Exception ex)
                {
                    result = SCP_RESULT_COMMS_ERROR;
                    _logger.LogError("WriteDefaultConfigCardAsync failed " + scpUid + ": " + ex.Message);
                }
            }
            return result;
        }
        /// <summary>
        /// A null programmerSetting is passed on to the worker unchanged.
        /// </summary>
        public async Task<int> UpdateProgrammerSettingsAsync(string scpUid, ProgrammerSettings? programmerSetting)
        {
            int result = SCP_RESULT_NOT_EXIST;
            if (_workerTasks.ContainsKey(scpUid))
            {
                try
                {
                    result = await _workerTasks[scpUid].UpdateProgrammerSettingsAsync(programmerSetting);

                    HandleResult(scpUid, result);
                }
                catch (Exception ex)
                {
                    result = SCP_RESULT_COMMS_ERROR;
                    _logger.LogError("UpdateProgrammerSettingsAsync failed " + scpUid + ": " + ex.Message);
                }
            }
            return result;
        }
        /// <summary>
        /// A null DTO returns 54, the same as an unknown uid.
        /// </summary>
        public async Task<int> UpdateProgrammerConnectionAsync(ScpConnectionDto? scpConnectionDto)
        {
            int result = SCP_RESULT_NOT_EXIST;
            if (scpConnectionDto != null && _workerTasks.ContainsKey(scpConnectionDto.ScpUid))
            {
                try
                {
                    if (scpConnectionDto.Enabled)
                    {
                        // An enabled connection whose password is unchanged needs no call to the
                        // worker and reports success (1) directly.
                        if (scpConnectionDto.ConnectionPasswordChanged)
                        {
                            result = await _workerTasks[scpConnectionDto.ScpUid].UpdateConnectionPasswordAsync(scpConnectionDto.ConnectionPassword);
                        }
                        else
                        {
                            result = SCP_RESULT_INTERFACE_OK;
                        }
                    }
                    else
                    {
                        // Disabling the connection asks the worker to stop communicating; the map
                        // entry stays until the worker raises TaskCompleted.
                        result = await _workerTasks[scpConnectionDto.ScpUid].StopCommunicationAsync();
                    }
                    HandleResult(scpConnectionDto.ScpUid, result);
                }
                catch (Exception ex)
                {
                    result = SCP_RESULT_COMMS_ERROR;
                    _logger.LogError("UpdateProgrammerConnectionAsync failed " + scpConnectionDto.ScpUid + ": " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null both when no worker exists and when retrieval throws, so callers cannot
        /// tell the two apart.
        /// </summary>
        public async Task<ProgrammerSettings?> RetrieveProgrammerSettingsAsync(string scpUid)
        {
            if (_workerTasks.ContainsKey(scpUid))
            {
                try
                {
                    return await _workerTasks[scpUid].RetrieveProgrammerSettingsAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError("RetrieveProgrammerSettingsAsync failed " + scpUid + ": " + ex.Message);
                }
            }
            return null;
        }
    }
}
