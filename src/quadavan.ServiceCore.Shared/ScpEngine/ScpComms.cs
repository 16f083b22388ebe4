/*
 * Bridges a WebSocket server and a serial card programmer by relaying server requests to the
 * programmer and sending the programmer's answers back. StartConnection connects, authenticates
 * and builds an ScpSerialDriver. It then runs two loops together until the shared cancellation
 * token fires. HandleIncomingMessage is the producer: it decrypts each server message, queues it
 * and releases the semaphore. RunStateMachine is the consumer: it waits on that semaphore,
 * dispatches each request to the driver, polls for the programmer's answer and replies. Every
 * message in either direction is UTF-8 text, encrypted with the key loaded at construction and
 * Base64-encoded.
 */
using ScpEngine.Messages;
using quadavan.CardProgrammer;
using quadavan.ServiceCommon.Shared;
using quadavan.ServiceCore.Shared;
using System.IO.Ports;
using System.Net.Security;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ScpEngine
{
    public class ScpComms : IScpComms, IScpLog
    {
        /// <summary>
        /// Milliseconds the Idle state waits for a server message; if none arrives in time,
        /// RunStateMachine sends a keep-alive to the programmer instead.
        /// </summary>
        const int NoActivityPeriod = 5000;
        /// <summary>
        /// Milliseconds between polls while waiting for the programmer's answer, also used as the
        /// pause before the follow-up command in ProcessResponseFromScp.
        /// </summary>
        const int PollForResponseInterval = 500;

        /// <summary>
        /// 32-byte key built once by LoadApiResource and used by both Encrypt and Decrypt.
        /// </summary>
        private readonly byte[] _encKey;
        private readonly SerialPort _serialPort;
        private readonly ClientWebSocket _webSocket;
        private readonly CancellationTokenSource _tokenSource;
        /// <summary>
        /// Filled by HandleIncomingMessage and drained by ProcessPendingMessageQueue on another
        /// task, so every access takes a lock on the queue itself.
        /// </summary>
        private readonly Queue<string> _pendingMessages;
        /// <summary>
        /// Starts at zero and is released once per enqueued message, so each successful WaitAsync
        /// in RunStateMachine matches one arrival.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private readonly string _umsHost;
        private readonly string _apiKey;
        private readonly bool _useSSL;
        private readonly bool _allowedSelfSigned;
        private CommStateMachine _commStateMachine;
        private ScpSerialDriver? _scpProtocolHandler;
        /// <summary>
        /// Reply being built for the request now in progress; ProcessResponseFromScp only acts
        /// while it is set, and it is cleared after it has been sent.
        /// </summary>
        private ResponseMsg? _pendingResponse;
        /// <summary>
        /// Pre-incremented in ReportEventAsync, so the first reported event carries 1.
        /// </summary>
        private int _outSequenceNumber;
        /// <summary>
        /// Taken from the authentication reply's config data and replaced only after the driver
        /// accepts an UpdateConnectionPassword request.
        /// </summary>
        private string? _connectionPassword;
        private bool _scpEnabled;

        public event EventHandler<LogEventArgs>? CommsStatusUpdate;
        public event EventHandler<CommState>? CommsStateUpdate;
        public event EventHandler? CommsEnableScpInterface;

        /// <summary>
        /// Last state reported; SetCommState compares against it so listeners only hear about
        /// changes.
        /// </summary>
        private CommState _commState = CommState.NotConnected;
       
        /// <summary>
        /// The serial port is only configured here (4800 baud, 8 data bits, no parity), not opened.
        /// A null allowedSelfSigned counts as false. The certificate callback is attached before
        /// any connect so it applies to the first handshake.
        /// </summary>
        public ScpComms(string port, string umsHost, string apiKey, bool useSSL, bool? allowedSelfSigned)
        {
            _encKey = LoadApiResource();
            _serialPort = new SerialPort(port, 4800, Parity.None, 8);
            _webSocket = new ClientWebSocket();
            _webSocket.Options.RemoteCertificateValidationCallback = ValidateServerCertificate;
            _tokenSource = new CancellationTokenSource();
            _pendingMessages = new Queue<string>();
            _semaphore = new SemaphoreSlim(0);
            _umsHost = umsHost;
            _apiKey = apiKey;
            _useSSL = useSSL;
            _allowedSelfSigned = allowedSelfSigned ?? false;
        }

        /// <summary>
        /// Accepts a certificate when there are no policy errors, or when chain errors are the only
        /// error and self-signed certificates are allowed. Because the flags are compared for
        /// equality, chain errors combined with a name mismatch are still rejected. A rejection is
        /// reported as FailedToValidCertificate before returning false.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)            
        {
            var ok = sslPolicyErrors == SslPolicyErrors.None ||
                    (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors && _allowedSelfSigned);
            if (!ok)
            {
                SetCommState(CommState.FailedToValidCertificate);
            }
            
            return ok;
        }

        /// <summary>
        /// Reads two resource strings, pads the BuiltDate text into a 32-byte AES key, decrypts the
        /// Base64 AppImage bytes with it and strips the salt. The result is then padded into the
        /// 32-byte message key. Decryption only runs when the BuiltDate resource is present.
        /// </summary>
        private byte[] LoadApiResource()
        {
            var builtDateStr = ResourceAccessor.Instance.GetString("BuiltDate");
            var bytes = Convert.FromBase64String(ResourceAccessor.Instance.GetString("AppImage"));
            var apiKey = string.Empty;
            if (builtDateStr != null)
            {
                var aesKey = PadKeyWithZeros(builtDateStr, 32);
                apiKey = CryptoHelper.RemoveSalt(CryptoHelper.DecryptStringFromBytes(bytes, aesKey, new byte[16]));
            }

            return PadKeyWithZeros(apiKey);
        }

        /// <summary>
        /// Copies the UTF-8 bytes of the key into a zeroed array of the given size; for example
        /// "abc" with size 32 yields three key bytes followed by 29 zero bytes.
        /// </summary>
        private static byte[] PadKeyWithZeros(string key, int size = 32)
        {
            var keyBytes = new byte[size];
            if (key != null)
            {
                Array.Copy(Encoding.UTF8.GetBytes(key), keyBytes, key.Length);
            }
            return keyBytes;
        }

        /// <summary>
        /// Returns null for null or empty text, or when CryptoHelper returns null; otherwise
        /// returns the ciphertext as Base64 text ready to send as a text frame.
        /// </summary>
        private string? Encrypt(string plainText)
        {
           if (string.IsNullOrEmpty(plainText))
           {
                return null;
           }

            var data = CryptoHelper.Encrypt(plainText, _encKey);
            if (data == null) { return null; }
            return Convert.ToBase64String(data);
         }

        /// <summary>
        /// Reverses Encrypt: Base64-decodes, decrypts and trims NUL characters from both ends of
        /// the UTF-8 text. Empty input, an empty decryption result or any exception (bad Base64 or
        /// a failed decrypt) yields null.
        /// </summary>
        private string? Decrypt(string cipherText)
        {
            if (!string.IsNullOrEmpty(cipherText))
            {
                try
                {
                    var secrets = CryptoHelper.Decrypt(Convert.FromBase64String(cipherText), _encKey);
                    if (secrets == null || secrets.Length == 0) { return null; }
                    return Encoding.UTF8.GetString(secrets)?.Trim('\0');
                }
                catch (Exception)
                {
                    return null; // Something went wrong, typically when decrypting
                }
            }
            return null;
        }

        /// <summary>
        /// Raises CommsStatusUpdate with the text; the args are tagged LogType.Status whatever
        /// logType was passed.
        /// </summary>
        public void LogMessage(string status, LogType logType = LogType.LogInfo)
        {
            LogEventArgs eventArgs = new(status);
            eventArgs.LogType = LogType.Status;
            CommsStatusUpdate?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// The field is stored on every call, but the event only fires when the state differs from
        /// the last one.
        /// </summary>
        public void SetCommState(CommState commState)
        {
            if (commState != _commState)
            {
                CommsStateUpdate?.Invoke(this, commState);
            }
            _commState = commState;
        }

        public Task StartConnection()
        {
            LogMessage("Connecting to server");
            SetCommState(CommState.ConnectingToServer);
            return Task.Run(async () => {
                try
                {
                    var uri = new Uri((_useSSL ? "wss://" : "ws://") + _umsHost + "/scp");
                    await _webSocket.ConnectAsync(uri, _tokenSource.Token);

                    var success = await AuthenticateConnection();
                    if (success)
                    {
                        // Any open port is closed first, so the new driver always starts from a
                        // closed port.
                        if (_serialPort.IsOpen)
                        {
                            _serialPort.Close();
                        }
                        _scpProtocolHandler = new ScpSerialDriver(this, _serialPort, _connectionPassword);
                        var incomingMessageTask = HandleIncomingMessage();
                        var stateMachineTask = RunStateMachine();
                        Task.WaitAll([incomingMessageTask, stateMachineTask]);
                    }
                }
                catch (Exception ex) {
                    LogMessage(ex.Message);
                    // A TaskCanceledException inside the wrapped exception is treated as a
                    // deliberate stop and is not reported as FailedToConnect.
                    if (ex.InnerException is not TaskCanceledException)
                    {
                        SetCommState(CommState.FailedToConnect);
                    } 
                }
            }, _tokenSource.Token);
        }

        /// <summary>
        /// Producer loop. Empty or undecryptable messages are dropped. When the token is cancelled,
        /// for example by GetMessageFromServer after a receive error, it hangs up the programmer,
        /// closes the port and reports the server connection as terminated.
        /// </summary>
        private async Task HandleIncomingMessage()
        {
            while (!_tokenSource.IsCancellationRequested)
            {
                var message = await GetMessageFromServer();
                if (!string.IsNullOrEmpty(message))
                {
                    lock (_pendingMessages)
                    {
                        _pendingMessages.Enqueue(message);
                    }
                    // Released after the lock is left and the message is already queued, so a
                    // woken RunStateMachine always finds it.
                    _semaphore.Release();
                }
            }
            _scpProtocolHandler?.SendScpHangup();
            LogMessage("HandleIncomingMessage terminated");
            _serialPort.Close();
            SetCommState(CommState.ServerConnectionTerminated);
        }

        /// <summary>
        /// Consumer loop. Only the Idle and PollForResponse states wait on the semaphore, for 5000
        /// ms and 500 ms respectively. A queued message during either wait moves the machine to
        /// ProcessMessageQueue. The other states keep success true and run their switch case at
        /// once.
        /// </summary>
        private async Task RunStateMachine()
        {
            while (!_tokenSource.IsCancellationRequested)
            {
                LogMessage($"Current: {_commStateMachine}");
                var success = true;

                if (_commStateMachine == CommStateMachine.Idle || _commStateMachine == CommStateMachine.PollForResponse)
                { 
                    var maxWaitPeriod =  _commStateMachine == CommStateMachine.PollForResponse ? PollForResponseInterval : NoActivityPeriod;
                    success = await _semaphore.WaitAsync(maxWaitPeriod, _tokenSource.Token);
                    if (success && _pendingMessages.Count > 0)
                    {
                        _commStateMachine = CommStateMachine.ProcessMessageQueue;
                    }
                }

                // A PollForResponse timeout still enters the switch, so the programmer is polled
                // at least every 500 ms. Only an Idle timeout reaches the keep-alive branch.
                if (success || _commStateMachine == CommStateMachine.PollForResponse) 
                {
                    switch (_commStateMachine)
                    {
                        // If opening the programmer link fails, the state stays NotConnected and
                        // the next iteration retries without waiting.
                        case CommStateMachine.NotConnected:
                            if (_scpProtocolHandler!.OpenConnection())
                            {
                                _commStateMachine = CommStateMachine.ProcessMessageQueue;
                                SetCommState(CommState.Connected);
                            }
                            else
                            {
                                SetCommState(CommState.NotConnected);
                            }
                            break;
                        // ProcessPendingMessageQueue returns Idle when the queue is empty, which
                        // puts the loop back into its 5000 ms wait.
                        case CommStateMachine.ProcessMessageQueue:
                            _commStateMachine = ProcessPendingMessageQueue();
                            break;
                        // The state stays PollForResponse until ProcessResponseFromScp sends a
                        // reply and switches to ProcessMessageQueue.
                        case CommStateMachine.PollForResponse:
                            var buffer = _scpProtocolHandler!.PollForResponse();
                            await ProcessResponseFromScp(buffer);
                            break;
                        case CommStateMachine.ReplyToServer:
                            if (_pendingResponse != null)
                            {
                                var replyMessage = JsonSerializer.Serialize(_pendingResponse);
                                await SendDataToServer(replyMessage);
                                _pendingResponse = null;
                            }
                            _commStateMachine = CommStateMachine.ProcessMessageQueue;
                            break;
                        // The final reply is sent before StopConnection cancels the token, because
                        // sending uses that same token.
                        case CommStateMachine.StopCommnunication:
                            if (_pendingResponse != null)
                            {
                                var replyMessage = JsonSerializer.Serialize(_pendingResponse);
                                await SendDataToServer(replyMessage);
                                _pendingResponse = null;
                                StopConnection();
                            }
                            break;
                    }
                } 
                else
                {
                    // Reached after 5000 ms of Idle silence; a failed keep-alive drops back to
                    // NotConnected so the link is reopened.
                    var retStatus = _scpProtocolHandler!.KeepAlive();
                    if (!retStatus)
                    {
                        _commStateMachine = CommStateMachine.NotConnected;
                    }
                }
            }
            SetCommState(CommState.NotConnected);
            LogMessage("RunStateMachine terminated");
        }

        /// <summary>
        /// Ignores a null buffer, a missing pending request, and response codes 0x10 and 6, so
        /// polling continues for those. Code 0x4 on a WriteCard whose Result holds "True" (the
        /// forced-overwrite flag) pauses 500 ms and sends command 0x03. While that send works, the
        /// method returns and keeps polling; if the send fails, code 0x31 is reported. Any other
        /// code is copied into the reply with its result, sent, and the machine returns to the
        /// queue.
        /// </summary>
        private async Task ProcessResponseFromScp(ResponseMsg? buffer)
        {
            if (buffer != null && _pendingResponse != null && buffer.ResponseCode != 0x10 && buffer.ResponseCode != 6)
            {
                if (buffer.ResponseCode == 0x4)
                {
                    if (_pendingResponse.Result == true.ToString()) 
                    {
                        await Task.Delay(PollForResponseInterval);
                        var success = _scpProtocolHandler?.SendGenericCommand(0x03);
                        if (success == true) { return; }
                        buffer.ResponseCode = 0x31;
                     }
                }

                _pendingResponse.ResponseCode = buffer.ResponseCode;
                _pendingResponse.Result = buffer.Result;
                var replyMessage = JsonSerializer.Serialize(_pendingResponse);
                await SendDataToServer(replyMessage);
                _commStateMachine = CommStateMachine.ProcessMessageQueue;
                _pendingResponse = null;
            }
        }

        /// <summary>
        /// Uses the same lock as the enqueue in HandleIncomingMessage.
        /// </summary>
        private bool TryDequeueMessage([MaybeNullWhen(false)] out string message)
        {
            lock (_pendingMessages)
            {
                return _pendingMessages.TryDequeue(out message);
            }
        }

        /// <summary>
        /// Dequeues at most one message and returns Idle when there is none. It parses the header
        /// first to echo RequestType and SequenceNumber, then deserializes the full message type.
        /// Requests answered later by the programmer return PollForResponse once sent. Immediate
        /// requests, and failed sends, go to ReplyToServer with 0x01 on success or 0x31 on failure.
        /// </summary>
        private CommStateMachine ProcessPendingMessageQueue()
        {
            var stateMachine = CommStateMachine.Idle;
            if (TryDequeueMessage(out var message))
            {
                var parsedMessage = JsonSerializer.Deserialize<MessageHeader>(message);
                _pendingResponse = new ResponseMsg()
                {
                    RequestType = parsedMessage!.RequestType,
                    SequenceNumber = parsedMessage.SequenceNumber,
                };

                switch (parsedMessage.RequestType) {
                    case RequestType.WriteCard:
                        var writeCardMsg = JsonSerializer.Deserialize<WriteCardMsg>(message);
                        // Stores the forced-overwrite flag as "True" or "False" so
                        // ProcessResponseFromScp can decide on the 0x4 follow-up.
                        _pendingResponse.Result = writeCardMsg!.ForcedOverwrite.ToString()!;
                        if (_scpProtocolHandler!.WriteCard(writeCardMsg))
                        {
                            stateMachine = CommStateMachine.PollForResponse;
                        }
                        else
                        {
                            stateMachine = CommStateMachine.ReplyToServer;
                            _pendingResponse.ResponseCode = 0x31;
                        }
                        break;
                    case RequestType.WriteReaderConfigCard:
                        var writeConfigCardMsg = JsonSerializer.Deserialize<WriteConfigCardMsg>(message);
                        _pendingResponse.Result = string.Empty;
                        if (_scpProtocolHandler!.WriteReaderConfigCard(writeConfigCardMsg!))
                        {
                            stateMachine = CommStateMachine.PollForResponse;
                        }
                        else
                        {
                            stateMachine = CommStateMachine.ReplyToServer;
                            _pendingResponse.ResponseCode = 0x31;
                        }
                        break;
                    case RequestType.SendSettings:
                        var sendSettingsMsg = JsonSerializer.Deserialize<SendSettingsMsg>(message);
                        _pendingResponse.Result = string.Empty;
                        var isProgCmdSuccessful = _scpProtocolHandler!.SendProgrammerSettings(sendSettingsMsg!.ProgrammerSettings);
                        stateMachine = CommStateMachine.ReplyToServer;
                        _pendingResponse.ResponseCode = isProgCmdSuccessful ? (byte)0x01 : (byte)0x31;
                        break;
                    case RequestType.WriteDefaultConfigCard:
                        if (_scpProtocolHandler!.WriteDefaultConfigCard())
                        {
                            stateMachine = CommStateMachine.PollForResponse;
                        }
                        else
                        {
                            stateMachine = CommStateMachine.ReplyToServer;
                            _pendingResponse.ResponseCode = 0x31;
                        }
                        break;

                    // These requests send their RequestType numeric value as the command byte and
                    // wait for the programmer's answer.
                    case RequestType.OverwriteCard:
                    case RequestType.BlankCard:
                    case RequestType.ReadSettings:
                        if (_scpProtocolHandler!.SendGenericCommand((byte)parsedMessage.RequestType))
                        {
                            stateMachine = CommStateMachine.PollForResponse;
                        } else
                        {
                            stateMachine = CommStateMachine.ReplyToServer;
                            _pendingResponse.ResponseCode = 0x31;
                        }
                        break;

                    // Same generic send, but the reply goes straight back without polling.
                    case RequestType.CancelOperation:
                        var result = _scpProtocolHandler!.SendGenericCommand((byte)parsedMessage.RequestType);
                        _pendingResponse.ResponseCode = result ? (byte)0x01 : (byte)0x31;
                        stateMachine = CommStateMachine.ReplyToServer;
                        break;

                    // Replies 0x01, and the StopCommnunication state sends that reply and then
                    // shuts everything down.
                    case RequestType.StopCommunication:
                        _pendingResponse.ResponseCode = 0x01;
                        stateMachine = CommStateMachine.StopCommnunication;
                        break;
                    case RequestType.UpdateConnectionPassword:
                        var updateMsg = JsonSerializer.Deserialize<UpdateConnectionPasswordMsg>(message);
                        var passwordUpdated = _scpProtocolHandler!.UpdateConnectionPassword(updateMsg!.ConnectionPassword);
                        if (passwordUpdated)
                        {
                            _pendingResponse.ResponseCode = 0x01;
                            // The stored password changes only after the driver accepts it.
                            _connectionPassword = updateMsg!.ConnectionPassword;
                        }
                        else
                        {
                            _pendingResponse.ResponseCode = 0x31;
                        }
                        stateMachine = CommStateMachine.ReplyToServer;
                        break;
                    case RequestType.EnableScpInterface:
                        // Replies 0x01 whether or not any handler is attached.
                        CommsEnableScpInterface?.Invoke(this, EventArgs.Empty);
                        _pendingResponse.ResponseCode = 0x01;
                        stateMachine = CommStateMachine.ReplyToServer;
                        break;
                    default:
                        _pendingResponse.ResponseCode = 0x33; // Unknown command
                        stateMachine = CommStateMachine.ReplyToServer;
                        break;
                }
            }
            return stateMachine;
        }

        /// <summary>
        /// Sends the API key in a ConnectMsg, encrypted like every other message, and reads one
        /// reply as ScpDataInfo. ConfigData is itself JSON and is deserialized again to get the
        /// security password. A missing Enabled counts as false. The method returns true only for
        /// an enabled programmer, and reports ScpDisabled otherwise. An empty reply or a null
        /// deserialization returns false.
        /// </summary>
        private async Task<bool> AuthenticateConnection()
        {
            var connectMessage = new ConnectMsg()
            {
                ApiKey = _apiKey
            };
            await SendDataToServer(JsonSerializer.Serialize(connectMessage));
            var response = await GetMessageFromServer();
            if (!string.IsNullOrEmpty(response))
            {
                var responseData = JsonSerializer.Deserialize<ScpDataInfo>(response);
                if (responseData != null) {
                    if (!string.IsNullOrEmpty(responseData.ConfigData))
                    {
                        var cardProgrammerData = JsonSerializer.Deserialize<CardProgrammerData>(responseData.ConfigData);
                        _connectionPassword = cardProgrammerData!.SecurityPassword;
                    }
                    responseData.Enabled ??= false;
                    if (!responseData.Enabled.Value)
                    {
                        LogMessage($"Card programmer {responseData.Name} is not enabled");
                    }
                    var scpEnabled = responseData.Enabled.Value;
                    if (!scpEnabled)
                    {
                        SetCommState(CommState.ScpDisabled);
                    }

                    _scpEnabled = scpEnabled;
                    return _scpEnabled;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends only in Open or CloseReceived, the WebSocket states that still permit sending, as
        /// a single complete text frame. Failures are logged with a fixed message and the state is
        /// set to terminated, but the token is not cancelled here.
        /// </summary>
        private async Task SendDataToServer(string data)
        {
            // Send data to the server
            if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.CloseReceived)
            {
                try
                {
                    var encryptedMsg = Encrypt(data);
                    var buffer = Encoding.UTF8.GetBytes(encryptedMsg!);
                    await _webSocket.SendAsync(new ArraySegment<byte>(buffer),
                        WebSocketMessageType.Text, true, _tokenSource.Token);
                }
                catch (Exception) {
                    var errorMessage = "An existing connection was forcibly closed by the remote host";
                    LogMessage(errorMessage);
                    SetCommState(CommState.ServerConnectionTerminated);
                }
            }
        }

        /// <summary>
        /// Each call decodes exactly what one receive returns, at most 4096 bytes. A close frame,
        /// or a socket that is already Closed or Aborted, yields an empty string. Any exception,
        /// including cancellation, reports termination and cancels the shared token, which ends
        /// both loops.
        /// </summary>
        private async Task<string> GetMessageFromServer()
        {
            LogMessage("Waiting for response from the server");
            try
            {
                if (_webSocket.State != WebSocketState.Closed && _webSocket.State != WebSocketState.Aborted)
                {
                    byte[] recBuffer = new byte[4096];
                    var response = await _webSocket.ReceiveAsync(new ArraySegment<byte>(recBuffer),
                        _tokenSource.Token);
                    if (!response.CloseStatus.HasValue)
                    {
                        var receivedtext = Encoding.UTF8.GetString(recBuffer, 0, response.Count);
                        var decryptedText = Decrypt(receivedtext);
                        SetCommState(CommState.ServerConnected);
                        // A failed decrypt returns null here; callers filter it with
                        // IsNullOrEmpty.
                        return decryptedText!;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Exceptions: {ex.Message}");
                SetCommState(CommState.ServerConnectionTerminated);
                _tokenSource.Cancel();
            }
            return string.Empty;
        }

        /// <summary>
        /// Hangs up the programmer only while the port is open, then cancels the token, which ends
        /// the receive, the semaphore waits and StartConnection's task.
        /// </summary>
        public void StopConnection()
        {
            if (_serialPort.IsOpen)
            {
                _scpProtocolHandler?.SendScpHangup();
            }
            SetCommState(CommState.ServerConnectionTerminated);
            _tokenSource.Cancel();
        }

        /// <summary>
        /// Returns true whatever happens to the send, since SendDataToServer handles its own
        /// errors.
        /// </summary>
        public async Task<bool> ReportEventAsync(ReportEventMsg reportEventMsg)
        {
            reportEventMsg.SequenceNumber = ++_outSequenceNumber;
            var data = JsonSerializer.Serialize(reportEventMsg);
            await SendDataToServer(data);
            return true;
        }

        /// <summary>
        /// False until authentication reports an enabled programmer.
        /// </summary>
        public bool IsScpEnabled()
        {
            return _scpEnabled;
        }
    }
}
