/*
 * Drives one card programmer over an already-open WebSocket. The constructor starts a background
 * receive loop that decrypts Base64 frames, forwards ReportEvent messages to the event service,
 * and hands the waiting command any reply whose sequence number matches the latest request. Each
 * command serializes a request with a freshly incremented sequence number, then encrypts, sends
 * and waits up to 25 seconds on a semaphore that the loop releases. A second semaphore allows only
 * one command in flight. When the loop ends, the completion source is resolved and TaskCompleted
 * fires.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Net.WebSockets;
using ScpEngine.Messages;
using System.Text.Json;
using System.Text;
using quadavan.ServiceCore.Shared;

namespace quadavan.CardProgrammer
{
    internal class CardProgrammerWorker : IProgrammerComms
    {
        /// <summary>
        /// Sequence number of the most recent request. It is incremented before each send, and
        /// incoming replies are compared against it.
        /// </summary>
        private int _sequenceNumber;
        /// <summary>
        /// Starts at zero. The receive loop, or CancelOperationAsync, releases it once per reply it
        /// hands over, and the sender waits on it.
        /// </summary>
        private readonly SemaphoreSlim _wsSemaphore;
        /// <summary>
        /// A count of 1 means idle, and 0 means a command is waiting for its reply.
        /// </summary>
        private readonly SemaphoreSlim _inProgressSemaphore;
        private readonly string _uid;
        private readonly ILogger _logger;
        private readonly WebSocket _webSocket;
        private readonly TaskCompletionSource<object> _tcs;
        private readonly byte[] _encKey;
        public event EventHandler<ScpEventArgs> TaskCompleted;
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Written by the receive loop before it releases _wsSemaphore, and read by the sender only
        /// after its wait succeeds.
        /// </summary>
        private ResponseMsg _respondedMsg;
        private const int WriteCardDefaultTimeout = 25000;

        public CardProgrammerWorker(string uid, ILogger logger, WebSocket webSocket, byte[] encKey, TaskCompletionSource<object> tcs)
        {
            _wsSemaphore = new SemaphoreSlim(0);
            _inProgressSemaphore = new SemaphoreSlim(1);
            _uid = uid;
            _logger = logger;
            _webSocket = webSocket;
            _tcs = tcs;
            _encKey = encKey;

            // Starts the receive loop at once, so the socket must already be connected when the
            // worker is built.
            _ = Task.Factory.StartNew(RunTask, CancellationToken.None);
        }

        private async Task RunTask()
        {
            _tokenSource.Token.ThrowIfCancellationRequested();
            // Each ReceiveAsync call fills at most 4096 bytes, and the bytes from each call are
            // decoded on their own.
            var buffer = new byte[4096];
            while (!_tokenSource.IsCancellationRequested)
            {
                try
                {
                    var receiveResult = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _tokenSource.Token);
                    // A close frame ends the loop, which then signals completion.
                    if (receiveResult.CloseStatus.HasValue)
                    {
                        break;
                    }
                    // NUL padding is trimmed, and frames that end up empty are skipped.
                    var encStr = System.Text.Encoding.UTF8.GetString(buffer, 0, receiveResult.Count)
                        ?.Trim('\0');

                    if (string.IsNullOrEmpty(encStr))
                        continue;

                    // A malformed Base64 string throws FormatException, which the general catch
                    // logs before the next frame is read.
                    var encBytes = Convert.FromBase64String(encStr);

                    if (encBytes == null)
                        continue;

                    var decBytes = CryptoHelper.Decrypt(encBytes, _encKey);

                    if (decBytes == null)
                        continue;

                    var dataRecvd = Encoding.UTF8.GetString(decBytes);

                    _logger.LogDebug("Websocket data received: {data}", dataRecvd);

                    var msg = JsonSerializer.Deserialize<MessageHeader>(dataRecvd);
                    // Unsolicited device events become an event raised for this device. They never
                    // release a waiting command.
                    if (msg.RequestType == RequestType.ReportEvent)
                    {
                        var reportEvent = JsonSerializer.Deserialize<ReportEventMsg>(dataRecvd);
                        var req = new quadavan.ServiceCore.Messages.EventCosInfo();
                        req.DeviceUid = _uid;
                        req.EventCode = (EventCode)reportEvent.EventCode;
                        req.ControllerId = UidHelper.GetControllerId(_uid);
                        req.EventInfoData = new EventInfoData();
                        req.EventInfoData.OtherInfo = reportEvent.OtherInfo;
                        await quadavan.ServiceCore.Api.EventServiceClient.RaiseEventAsync(req, false);
                        continue;
                    }

                    // A reply carrying any number other than the latest request's is dropped, so
                    // it cannot satisfy the current wait.
                    if (msg.SequenceNumber != _sequenceNumber)
                        continue;

                    _respondedMsg = JsonSerializer.Deserialize<ResponseMsg>(dataRecvd);

                    _wsSemaphore.Release();

                }
                catch (WebSocketException ex)
                {
                    // A socket failure ends the loop for good. Any other error, such as bad
                    // Base64, bad JSON or a failure while raising an event, is logged and the loop
                    // reads the next frame.
                    _logger.LogWarning($"SCP task terminated " + ex.Message);
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"SCP error " + ex.Message);
                }
            }

            // Reached on a close frame, on a socket error, or after cancellation. Cancellation
            // makes ReceiveAsync throw OperationCanceledException, which the general catch logs
            // before the loop condition stops the loop.
            OnTaskCompleted(new ScpEventArgs(_uid));
        }

        private void OnTaskCompleted(ScpEventArgs e)
        {
            _logger.LogInformation("CardProgrammerWorker complete " + e.ScpUid);
            _tcs.SetResult(true); //task finish
            TaskCompleted?.Invoke(this, e);
        }

        public void CancelTask()
        {
            // Stops the receive loop and also aborts any pending send or reply wait, because they
            // share this token.
            _tokenSource.Cancel();
        }

        #region Commands to Scp interface

        /// <summary>
        /// format is cast straight to ScpEngine.CardFormat, and the result is the status from
        /// SendCommandToScpInterfaceAsync.
        /// </summary>
        public Task<int> WriteCardAsync(int format, int siteCode, int cardNumber, bool forcedOverwrite)
        {
            var request = new WriteCardMsg
            {
                RequestType = RequestType.WriteCard,
                SequenceNumber = ++_sequenceNumber,
                CardFormat = (ScpEngine.CardFormat)format,
                SiteCode = siteCode,
                CardNumber = cardNumber,
                ForcedOverwrite = forcedOverwrite
            };

            var reqStr = JsonSerializer.Serialize(request);
            return SendCommandToScpInterfaceAsync(reqStr);
        }

        /// <summary>
        /// It returns 55 without sending when a command is in flight and checkForBusy is set. It
        /// returns 50 if encryption yields null or no reply arrives within 25 seconds, and 53 if
        /// sending or waiting throws. Otherwise it returns the ResponseCode of the matched reply.
        /// </summary>
        private async Task<int> SendCommandToScpInterfaceAsync(string packet, bool checkForBusy = true)
        {
            if (_inProgressSemaphore.CurrentCount==0 && checkForBusy)
            {
                _logger.LogWarning("Scp interface is busy");
                // Rolls back the caller's increment, so the pending command's number is still the
                // one that replies are matched against.
                _sequenceNumber--;
                return 55;
            }


            await _inProgressSemaphore.WaitAsync();
            // Drains leftover releases, such as one from a reply that arrived after an earlier
            // timeout, so the wait below only counts a reply to this request.
            while (_wsSemaphore.Wait(0)) { }
            int returnStatus = 50;
            try
            {
                var encBytes = CryptoHelper.Encrypt(packet, _encKey);
                if (encBytes != null)
                {
                    var encStr = Convert.ToBase64String(encBytes);
                    if (encStr != null)
                    {
                        var bytesToSend = Encoding.UTF8.GetBytes(encStr);
                        await _webSocket.SendAsync(new ArraySegment<byte>(bytesToSend), WebSocketMessageType.Text, true, _tokenSource.Token);
                        // WaitAsync returns false on timeout, which leaves returnStatus at 50.
                        if (await _wsSemaphore.WaitAsync(WriteCardDefaultTimeout, _tokenSource.Token))
                        {
                            returnStatus = _respondedMsg.ResponseCode;
                        }
                    }
                }
          
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Faield to send {ex}", ex.Message);
                returnStatus = 53;
            }
            finally
            {
                // Guarded so the count never rises above one.
                if (_inProgressSemaphore.CurrentCount == 0)
                {
                    _inProgressSemaphore.Release();
                }
            }
            return returnStatus;


        }

        /// <summary>
        /// When a command is waiting, this fakes a reply with code 52 and releases the reply
        /// semaphore, so that command returns 52 at once. It then polls every 500 ms until that
        /// command lets go of the busy semaphore, and only then sends the cancel request.
        /// </summary>
        public async Task<int> CancelOperationAsync()
        {
            if (_inProgressSemaphore.CurrentCount == 0)
            {
                _respondedMsg = new ResponseMsg
                {
                    ResponseCode = 52,
                    SequenceNumber = _sequenceNumber
                };

                _wsSemaphore.Release();
                while (_inProgressSemaphore.CurrentCount == 0)
                {
                    await Task.Delay(500);
                }
            }

            return await GenericCommandAsync(RequestType.CancelOperation);
        }

        public Task<int> BlankCardAsync()
        {
            return GenericCommandAsync(RequestType.BlankCard);
        }

        /// <summary>
        /// Sends a request that has only a header. CancelOperation alone skips the busy check, so
        /// it waits for the busy semaphore instead of being refused with 55.
        /// </summary>
        private Task<int> GenericCommandAsync(RequestType requestType)
        {
            var request = new MessageHeader
            {
                RequestType = requestType,
                SequenceNumber = ++_sequenceNumber
            };

            var reqStr = JsonSerializer.Serialize(request);
            return SendCommandToScpInterfaceAsync(reqStr, requestType!=RequestType.CancelOperation);
        }

        public Task<int> OverwriteCardAsync()
        {
            return GenericCommandAsync(RequestType.OverwriteCard);
        }

        /// <summary>
        /// Copies each DTO field one-to-one into the message, then returns the send status.
        /// </summary>
        public async Task<int> WriteReaderConfigCardAsync(DeviceControls.Dtos.WriteConfigCardDto writeCardControlDto)
        {
            var request = new WriteConfigCardMsg
            {
                RequestType = RequestType.WriteReaderConfigCard,
                SequenceNumber = ++_sequenceNumber,
                ProtocolOptions = writeCardControlDto.ProtocolOptions,
                ReaderOptions = writeCardControlDto.ReaderOptions,
                EgressControl = writeCardControlDto.EgressControl,
                SecurityMode = writeCardControlDto.SecurityMode,
                ReaderAddress = writeCardControlDto.ReaderAddress,
                OnlineBlueLedOptions = writeCardControlDto.OnlineBlueLedOptions,
                OnlineRedLedOptions = writeCardControlDto.OnlineRedLedOptions,
                OfflineLedOptions = writeCardControlDto.OfflineLedOptions,
                ValidCardBeep = writeCardControlDto.ValidCardBeep,
                ReaderOptionCard = writeCardControlDto.ReaderOptionCard,
                ValidCardLedFlash = writeCardControlDto.ValidCardLedFlash,
                Watchdog = writeCardControlDto.Watchdog
            };
            var reqStr = JsonSerializer.Serialize(request);
            return await SendCommandToScpInterfaceAsync(reqStr);
        }

        public Task<int> WriteDefaultConfigCardAsync()
        {
            return GenericCommandAsync(RequestType.WriteDefaultConfigCard);
        }

        public Task<int> UpdateProgrammerSettingsAsync(ProgrammerSettings programmerSetting)
        {

            // The settings object travels inside the request, and only the status code comes back.
            var request = new SendSettingsMsg
            {
                RequestType = RequestType.SendSettings,
                SequenceNumber = ++_sequenceNumber,
                ProgrammerSettings= programmerSetting
            };

            var reqStr = JsonSerializer.Serialize(request);
            return SendCommandToScpInterfaceAsync(reqStr);
        }

        public Task<int> StopCommunicationAsync()
        {
            return GenericCommandAsync(RequestType.StopCommunication);
        }

        public Task<int> UpdateConnectionPasswordAsync(string connectionPassword)
        {
            // Carries a fresh sequence number so the reply can be matched.
            var request = new UpdateConnectionPasswordMsg
            {
                RequestType = RequestType.UpdateConnectionPassword,
                SequenceNumber = ++_sequenceNumber,
                ConnectionPassword = connectionPassword                
            };

            var reqStr = JsonSerializer.Serialize(request);
            return SendCommandToScpInterfaceAsync(reqStr);
        }

        public Task<int> EnableScpInterfaceAsync()
        {
            // Also carries a fresh sequence number. See UpdateConnectionPasswordAsync.
            var request = new MessageHeader
            {
                RequestType = RequestType.EnableScpInterface,
                SequenceNumber = ++_sequenceNumber
            };

            var reqStr = JsonSerializer.Serialize(request);
            return SendCommandToScpInterfaceAsync(reqStr);
        }

        /// <summary>
        /// A status of 1 is the only success case, and then the reply's Result string is parsed as
        /// JSON settings. Any other status, including a timeout (50) or a busy refusal (55), yields
        /// null.
        /// </summary>
        public async Task<ProgrammerSettings> RetrieveProgrammerSettingsAsync()
        {
            var request = new MessageHeader
            {
                RequestType = RequestType.ReadSettings,
                SequenceNumber = ++_sequenceNumber
            };


            var reqStr = JsonSerializer.Serialize(request);
            var retval = await SendCommandToScpInterfaceAsync(reqStr);
            if (retval==1)
            {
                return JsonSerializer.Deserialize<ProgrammerSettings>(_respondedMsg.Result);
            }
            return null;
        }
        #endregion

    }
}
