using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Shared;
using quadavan.Services.Drivers;
using System.IO;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCommon.Shared;
using System.Threading;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using System.Linq;

namespace quadavan.Services
{
    internal partial class TcpConnection : ICommsConnection
    {
        #region Private fields
        /// <summary>
        /// Supplies the list of supported time zones that UpdateControllerTimezone searches, either
        /// by system id or by numeric location id.
        /// </summary>
        protected readonly IServiceResourceManager _serviceResourceManager;

        /// <summary>
        /// Receive buffer shared by the read callback, the decryptor and the packet extractor. The
        /// first _byteRead bytes are data not yet consumed, and each BeginRead appends after them.
        /// DecryptPayloadBuffer drops an encrypted frame whose declared size is larger than this
        /// array.
        /// </summary>
        private byte[] _buffer = new byte[1024];

        /// <summary>
        /// Read by LogPacket for every logged packet to choose between the detailed field dump and
        /// a plain hex dump.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfigurationRoot _appConfiguration;

        /// <summary>
        /// Panel stream. Disconnect closes it and sets it to null, which ends the read chain and
        /// makes SendPacketAsync call Disconnect instead of sending.
        /// </summary>
        private Stream _nwStream;

        /// <summary>
        /// Number of valid bytes at the start of _buffer. Each socket read adds to it, decryption
        /// replaces it with the plaintext length, and packet extraction lowers it.
        /// </summary>
        int _byteRead;

        /// <summary>
        /// Message number placed in the header of the next request and expected back in its reply.
        /// ProcessPacket sets it to the reply's number plus one, wrapping as a byte, so a reply
        /// numbered 255 makes the next request use 0.
        /// </summary>
        private byte _sentMsgNum = 1;
        /// <summary>
        /// Lets only one request/reply exchange run in SendPacketAsync at a time, because there is
        /// only one _repliedMessage slot and one reply signal.
        /// </summary>
        private SemaphoreSlim _semaphorePacketSync;
        /// <summary>
        /// Serializes socket writes so frames from the heartbeat, the requests and the COS
        /// acknowledgements do not interleave on the stream.
        /// </summary>
        private SemaphoreSlim _semaphoreWriteSync;
        /// <summary>
        /// Held while received frames are decrypted, and while a frame is written and checked for a
        /// key change. Because of this, the key cannot change halfway through decrypting a buffer.
        /// </summary>
        private SemaphoreSlim _updatingEncryptionKey;
        /// <summary>
        /// One-shot timer that drives connection opening and heartbeats. It is created with period
        /// 0 and rescheduled by Change after each useful run.
        /// </summary>
        private Timer _idleTimer;
        /// <summary>
        /// Message number of the last COS packet published. -1 is outside the byte range 0–255, so
        /// the first COS packet is never taken as a duplicate.
        /// </summary>
        private int _previousCosMsgNum = -1;
        /// <summary>
        /// Milliseconds SendPacketAsync waits for a reply. The enrolment record sets it, but it is
        /// never lowered below 5000.
        /// </summary>
        private int _ackTimeout = 5000;
        /// <summary>
        /// Account code written into every packet header. It is read from the first enrolment reply
        /// and kept while it is non-zero.
        /// </summary>
        private uint _accountCode;
        /// <summary>
        /// One-based communication path number from enrolment. It is -1 before that, so the byte
        /// compare in CheckAndUpdateEncryptionKeyAsync cannot match yet.
        /// </summary>
        private int _pathNumber = -1;
        /// <summary>
        /// User capacity reported to the data service. It starts at 2000 and RequestMemoryCapacity
        /// may replace it by model or by the controller's answer.
        /// </summary>
        private int _userCapacity = 2000;
        /// <summary>
        /// Last reply accepted by ProcessPacket. SendPacketAsync copies it once the reply signal is
        /// raised.
        /// </summary>
        private byte[] _repliedMessage;
        /// <summary>
        /// Reply signal with a maximum count of 1. ProcessPacket releases it when a matching reply
        /// arrives, and SendPacketAsync waits on it with the ack timeout.
        /// </summary>
        private SemaphoreSlim _manualResetEvent;
        /// <summary>
        /// Connection state. Once it is Stopped, SetCommsState no longer changes it.
        /// </summary>
        protected PanelCommsState _commsState;
        /// <summary>
        /// Controller model. It comes first from the connection info and is then confirmed or
        /// replaced by ValidateNodeTypeAsync from the enrolment reply.
        /// </summary>
        private PanelModel _nodeType;
        /// <summary>
        /// Current key, 32 bytes when set. When it is null or empty, frames are written unencrypted
        /// and incoming data is parsed as plaintext.
        /// </summary>
        private byte[] _encryptionKey;
        /// <summary>
        /// Previous key. DecryptPayloadBuffer tries it once when a frame does not decrypt to a
        /// valid first byte with the current key.
        /// </summary>
        private byte[] _oldEncryptionKey;
        /// <summary>
        /// Time-sync switch taken from the connection info.
        /// </summary>
        private bool _disabledTimeSynceSetting;
        /// <summary>
        /// Effective switch, true when either the configured setting or UltraSync disables time
        /// sync. When true, the heartbeat carries no time data.
        /// </summary>
        private bool _disabledTimeSynce;
        /// <summary>
        /// When true, OpenConnectionTask stores the current key instead of asking for a new random
        /// one.
        /// </summary>
        private bool _disableRandomiseKey;
        private bool _timezoneChanged; // Controller hardware timezone is not equal to Location Timezone
        /// <summary>
        /// Set from the connection info and from the options reply seen in
        /// CheckForUltraSyncOptionsResponse; it feeds _disabledTimeSynce.
        /// </summary>
        private bool _ultraSyncEnbled;
        /// <summary>
        /// System time zone id used to convert host time into controller time, and attached to each
        /// published COS event.
        /// </summary>
        private string _timezoneId;
        /// <summary>
        /// Only stored from the connection info and returned by GetConnectionInfo.
        /// </summary>
        private int _locationTimezoneId;
        /// <summary>
        /// Most recent COS packet received before the state reached Connected. A newer one
        /// overwrites it, and it is processed right after a successful handshake.
        /// </summary>
        private byte[] _deferredCosPacket;
        /// <summary>
        /// Included by TecomProtocol.BuildOpenConnectionPacket in the open-connection request.
        /// </summary>
        protected string _securityPassword;
        /// <summary>
        /// Controller version built from major and minor bytes. It is null until it comes from the
        /// connection info or from enrolment.
        /// </summary>
        private int? _versionNumber;
        /// <summary>
        /// Session token. TerminateComms cancels it so that waits in the send paths throw, and
        /// StartConnection replaces it with a new one.
        /// </summary>
        protected CancellationTokenSource _tokenSource;
        /// <summary>
        /// When true, OpenConnectionTask skips key randomisation.
        /// </summary>
        protected bool _isUltraSyncConnection;

        protected readonly Microsoft.Extensions.Logging.ILogger _logger = quadavan.ServiceCore.Shared.ServiceLogger.Instance.GetLogger();

        #endregion Private fields

        #region Public events

        /// <summary>
        /// Raised by TerminateComms with the controller id each time comms are torn down.
        /// </summary>
        public event EventHandler<CommsDisconnectedEventArgs> CommsDisconnected;

        #endregion Public events

        #region Protected Properties

        /// <summary>
        /// Milliseconds between heartbeat ticks. The default is 50000 until ProcessHeartbeatTimeout
        /// applies the panel's value.
        /// </summary>
        protected long HeartbeatInterval { get; set; } = 50000;

        #endregion Protected Properties

        #region Constructors
        /// <summary>
        /// Only stores dependencies and creates the synchronisation objects; no I/O starts until
        /// StartConnection.
        /// </summary>
        public TcpConnection(IServiceResourceManager serviceResourceManager, quadavan.Configuration.IAppConfigurationAccessor appConfigurationAccessor, int pId, Stream ns)
        {
            // Calls GetInstance with these two names for its effect; the returned object is not
            // kept.
            RmqIpcPublish.GetInstance("quadavan.CosEvent", "quadavan.default");

            ControllerId = pId;
            _nwStream = ns;
            // The two write/packet locks and the key lock start free with a maximum count of one,
            // so each works as a mutex.
            _semaphorePacketSync = new SemaphoreSlim(1, 1);
            _semaphoreWriteSync = new SemaphoreSlim(1, 1);
            _updatingEncryptionKey = new SemaphoreSlim(1, 1);
            // The reply signal starts at 0, so a wait blocks until ProcessPacket releases it.
            _manualResetEvent = new SemaphoreSlim(0, 1);
            _serviceResourceManager = serviceResourceManager;
            _appConfiguration = appConfigurationAccessor.Configuration;
        }

        /// <summary>
        /// Begins a session on the given stream. A null stream leaves all state unchanged and
        /// starts nothing.
        /// </summary>
        public void StartConnection(Stream ns)
        {
            if (ns != null)
            {
                _nwStream = ns;
                // Back to NotConnected so the first timer tick starts the handshake. This has no
                // effect once the state is Stopped.
                SetCommsState(PanelCommsState.NotConnected);
                // A fresh token source is needed because TerminateComms leaves the previous one
                // cancelled.
                _tokenSource = new CancellationTokenSource();
                // Due time 0 runs OnIdleTimer at once. Period 0 means it runs again only after a
                // later Change.
                _idleTimer = new Timer(OnIdleTimer, null, 0, 0);
                // Reads into the free tail of _buffer after any bytes already held. ReadCallback
                // re-arms the read after each batch.
                _nwStream.BeginRead(_buffer, _byteRead, _buffer.Length - _byteRead, new AsyncCallback(ReadCallback), null);
            }
        }

        #endregion

        #region Private Methods


        /// <summary>
        /// Timer tick. When not connected it starts the handshake. When connected it checks that
        /// the panel is still registered, then sends either a plain keep-alive or the current time.
        /// The tick reschedules itself only in the connected branch.
        /// </summary>
        private async void OnIdleTimer(object state)
        {
            // check com state and reconnect
            _logger.LogDebug($"{this} OnIdleTimer called {this.ControllerId}, {_commsState}");
            // The state moves to OpeningConnection before the task starts, so a later tick does
            // not start a second handshake. The timer is not rescheduled here; OpenConnectionTask
            // does that on success.
            if (_commsState == PanelCommsState.NotConnected)
            {              

                SetCommsState(PanelCommsState.OpeningConnection);
                // Started without awaiting, with the session token, so a task queued after
                // TerminateComms has cancelled it does not run.
                Task.Factory.StartNew(OpenConnectionTask, _tokenSource.Token);
            }
            else if (_commsState == PanelCommsState.Connected)
            {
                // An empty registration reply is treated as the panel being unregistered, and the
                // connection is restarted.
                var registerInfo = await ServiceDistributionClient.GetPanelRegisteredInfoAsync(ControllerId, false);
                if (string.IsNullOrEmpty(registerInfo))
                {
                    _logger.LogError($"Panel is not registered {ControllerId}");
                    await RestartConnection();
                }

                // With time sync off, SendPacketAsync gets null and sends a null-header
                // acknowledgement carrying the current message number as the keep-alive.
                if (_disabledTimeSynce)
                {
                    // just send ping
                    var response = await SendPacketAsync(null);
                    ProcessPppResponse(response);
                }
                else
                {
                    // Time-set request layout: command byte 24, one length byte, then the
                    // controller date and time bytes.
                    var request = new List<byte>();
                    request.Add((byte)24); //stx
                    var now = DateTime.Now;

                    // Converts host local time into the controller's zone. For example, with
                    // _timezoneId set to a zone two hours ahead of the host, 10:00 host time is
                    // sent as 12:00.
                    if (!string.IsNullOrWhiteSpace(_timezoneId))
                        now = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(now, _timezoneId);
                    var timedata = TecomProtocol.ConvertToChDatatime(now);
                    if (_nodeType == PanelModel.Discovery)
                    {
                        // Discovery panels also receive UTC time appended after local time, and
                        // the length byte counts both parts.
                        var discoveryTimedata = TecomProtocol.ConvertToDiscoveryDatatime(DateTime.UtcNow);
                        timedata.AddRange(discoveryTimedata);
                    }
                    // The length byte is written after any Discovery extension is added, so it
                    // covers the whole time payload.
                    request.Add((byte)timedata.Count);
                    request.AddRange(timedata);

                    var response = await SendPacketAsync(request.ToArray());
                    // A reply code of 9 makes ProcessPppResponse start a new handshake.
                    ProcessPppResponse(response);
                }
                // Keeps the heartbeat going while connected. After TerminateComms the timer is
                // null and the chain stops.
                _idleTimer?.Change(HeartbeatInterval, 0); // keep it going
            }
        }

        /// <summary>
        /// Code 9 is listed as "Connection Not Open" in the response table of LogPacketDetailed. On
        /// that code the handshake runs again; other codes are ignored here.
        /// </summary>
        private void ProcessPppResponse(byte[] response)
        {
            var first = TecomProtocol.GetPpppResponse(response);
            if (first == 9) // connection not open
            {
                SetCommsState(PanelCommsState.OpeningConnection);
                Task.Factory.StartNew(OpenConnectionTask, _tokenSource.Token);
            }
        }

        /// <summary>
        /// Handshake sequence: request the enrolment record, read timeouts, path, model and version
        /// from it, and validate the model. Then sync the time zone, send the open-connection
        /// packet, check the NAC mode, read capacity, mark the state Connected and handle the key.
        /// Any path that does not reach Connected ends in TerminateComms.
        /// </summary>
        private async Task OpenConnectionTask()
        {
            try
            {
                // Enrolment request: the Request command, the panel-info header sub-command and
                // the enrolment header type.
                var bytes = new List<byte>();
                bytes.Add((byte)TecomProtocol.CommandPppp.Request);
                bytes.Add((byte)TecomProtocol.SubCommandPppp.RequestPanelInfoHeaderRecord);
                bytes.Add((byte)TecomProtocol.ProtocolHeaderType.Enrolment);
                byte[] result = await SendPacketAsync(bytes.ToArray());
                if (result != null)
                {
                    // The account code is taken from the reply only while it is still 0, so later
                    // handshakes keep the first code learned.
                    if (_accountCode == 0)
                        _accountCode = TcUtility.GetUInt32(result, TecomProtocol.PosAccountCode);

                    // The record index byte locates the variable part of the record that the later
                    // offsets are based on.
                    var recordIdx = TcUtility.GetByte(result, TecomProtocol.PosRecordIndex, 0);
                    _ackTimeout = TcUtility.GetUInt16(result, recordIdx + TecomProtocol.PosAckTimeout + 2);
                    // Example: a panel reporting 3000 gets 5000, while 8000 is kept as 8000.
                    if (_ackTimeout < 5000) _ackTimeout = 5000;
                    ProcessHeartbeatTimeout(TcUtility.GetUInt16(result, TecomProtocol.PosHearbeatTimeout));

                    // The byte in the record is zero-based, so a stored 0 becomes path 1.
                    _pathNumber = 1 + TcUtility.GetByte(result, TecomProtocol.PosPathNumber, 0);

                    PanelModel hwNodeType = (PanelModel)TcUtility.GetByte(result, TecomProtocol.PosEnrolNodeType, 0);
                    var version = TcUtility.GetName(result, TecomProtocol.PosEnrolAppVersion, 12);
                    // The serial number is preceded by its length byte at recordIdx + 46, and the
                    // major and minor version bytes follow it. For example, with recordIdx 10 and
                    // serialLen 8, the serial occupies 57..64, major is read at 65 and minor at
                    // 66.
                    var serialLen = TcUtility.GetByte(result, recordIdx + 46, 0);
                    var versionOffset = recordIdx + 46 + serialLen + 1;
                    // The two trailing CRC bytes are removed, so the version reads come from the
                    // record body and not from the checksum.
                    var crcResult = result.Take(result.Length - 2).ToArray(); // exclude CRC
                    var majorVersion = TcUtility.GetByte(crcResult, versionOffset, 0);
                    var minorVersion = TcUtility.GetByte(crcResult, versionOffset + 1, 0);
                    int verNumber = TcUtility.BuildVersionNumber(majorVersion, minorVersion);
                    // A Discovery reporting version 0 is treated as version 100.
                    if (hwNodeType == PanelModel.Discovery && verNumber == 0)
                        verNumber = 100;

                    // On failure ValidateNodeTypeAsync has already raised the not-connected event,
                    // and control falls through to TerminateComms.
                    if (await ValidateNodeTypeAsync(hwNodeType, verNumber))
                    {
                        // The location time zone id is read relative to the record index and
                        // passed to UpdateControllerTimezone.
                        UInt16 newTimezoneId = TcUtility.GetUInt16(result, recordIdx + TecomProtocol.PosEnrolLocationTimezone);
                        await UpdateControllerTimezone(newTimezoneId);

                        //time (ack), heartbeat timeout (ack), Unit model (ack), Boot Version number
                        bytes = TecomProtocol.BuildOpenConnectionPacket(_nodeType, _securityPassword);
                        result = await SendPacketAsync(bytes.ToArray());
                        if (result != null)
                        {
                            var responsePppp = (TecomProtocol.ResponsePppp)TecomProtocol.GetPpppResponse(result);
                            if (responsePppp == TecomProtocol.ResponsePppp.Ack)
                            {
                                // Non-NAC models keep Standard mode and getMemory true, so they
                                // always go on to the capacity query.
                                NacMode nacMode = NacMode.Standard;
                                bool getMemory = true;

                                // NAC : Standard Mode 1
                                //       Standard Mode 2: barrier
                                //       Standard Mode 3: ASPS
                                //       Standard Mode 5: LRM
                                //       Others: Do not support
                                // ACS : Normal System
                                if (TcUtility.IsNACModel(_nodeType))
                                {
                                    nacMode = await RequestNacModeAsync();
                                    // Only NAC standard modes 1, 2 and 5 go on. Any other answer,
                                    // including Invalid when the query fails, stops the handshake.
                                    getMemory = (nacMode == NacMode.StandardMode1 || nacMode == NacMode.StandardMode2 || nacMode == NacMode.StandardMode5); // NAC : Standard 
                                }

                                // The state stays short of Connected here, so after the event is
                                // raised the check at the end calls TerminateComms.
                                if (!getMemory)
                                {
                                    var info = ConvertNacModeToString(nacMode);
                                    var reason = "Open connection: Unsupported " + info + " NAC mode";
                                    await RaisePanelStatusChangedEvent(EventCode.EvPanelNotConnected, reason);
                                }
                                else  
                                {
                                    // Order matters here: capacity first, then the connected
                                    // event, then the Connected state. The state must be set
                                    // before the deferred COS is processed, because ProcessPacket
                                    // only publishes directly once it is Connected.
                                    await RequestMemoryCapacity();
                                    await RaisePanelStatusChangedEvent(EventCode.EvPanelConnected);
                                    SetCommsState(PanelCommsState.Connected);

                                    // process deferred cos packet
                                    if (_deferredCosPacket != null)
                                    {
                                        // Goes through the same duplicate check as live COS
                                        // packets. If it matches _previousCosMsgNum it is only
                                        // acknowledged again.
                                        await ProcessCosPacket(_deferredCosPacket);
                                        _deferredCosPacket = null;
                                    }

                                    // Update encryption key
                                    var rollingKeyEnabled = TcUtility.IsNACModel(_nodeType) ? await IsRollingKeySupport(_nodeType, version) : true;
                                    // A new random key is requested only for non-UltraSync
                                    // connections where randomising is allowed and supported.
                                    // Otherwise the current key is saved with the enrolment data.
                                    if (!_isUltraSyncConnection && !_disableRandomiseKey && rollingKeyEnabled)
                                        await RandomiseEncryptionKey(_pathNumber);
                                    else
                                    {
                                        // The key bytes are turned back into text, and an empty
                                        // string is sent when there is no key.
                                        var encryptionKey = _encryptionKey != null ? System.Text.Encoding.UTF8.GetString(_encryptionKey) : string.Empty;
                                        // backup logic: save it without response
                                        await DataServiceClient.UpdatePanelEnrollDataAsync(ControllerId, encryptionKey, _nodeType, _userCapacity, _versionNumber);
                                    }

                                    // Starts the heartbeat chain at the panel's interval. The
                                    // return skips the TerminateComms check below.
                                    _idleTimer?.Change(HeartbeatInterval, 0);
                                    return;
                                }
                            }
                            else
                            {
                                // Busy and Unsupported replies get their own reasons; any other
                                // non-Ack reply is reported as a failed command.
                                var cmdFailedReason = "Open connection: Command failed";
                                switch (responsePppp)
                                {
                                    case TecomProtocol.ResponsePppp.Busy: cmdFailedReason = "Open connection: Controller busy"; break;
                                    case TecomProtocol.ResponsePppp.Unsupported: cmdFailedReason = "Open connection: Command not supported"; break;
                                }
                                await RaisePanelStatusChangedEvent(EventCode.EvPanelNotConnected, cmdFailedReason);
                            }
                        }
                    }
                }

                // Reached when any step failed or returned null, including a timeout inside
                // SendPacketAsync.
                if (_commsState != PanelCommsState.Connected)
                {
                    await TerminateComms();
                }
            }
            catch (ObjectDisposedException)
            {
                // Logged only; no TerminateComms runs for this case.
                _logger.LogInformation("OpenConnectionTask terminated");
            }
            catch (NullReferenceException e)
            {
                // catch this
                _logger.LogWarning($"OpenConnectionTask failed {e.Message}");
            }
        }

        /// <summary>
        /// Text for the unsupported-mode reason. Modes without their own label fall back to the
        /// enum name.
        /// </summary>
        private string ConvertNacModeToString(NacMode nacMode)
        {
            return nacMode switch
            {
                NacMode.Standard => "Standard",
                NacMode.StandardMode2 => "Standard 2 doors",
                NacMode.StandardMode5 => "Standard 8 doors",
                _ => $"{nacMode}"
            };
        }
        /// <summary>
        /// Asks the controller for its NAC mode with the privileged-config "get controller number"
        /// request. It returns Invalid if there is no reply, the reply is short, or the reply is
        /// not a Command response.
        /// </summary>
        private async Task<NacMode> RequestNacModeAsync()
        {
            // Get controller number 
            var sendMsg = new List<byte>();
            sendMsg.Add((byte)TecomProtocol.SubCommandPppp.PrivilegedConfig);
            sendMsg.Add((byte)TecomProtocol.PrivilegedConfigRequest.GetControllerNumber);
            NacMode nacMode = NacMode.Invalid;

            var request = new List<byte>();
            request.Add((byte)TecomProtocol.CommandPppp.Request);
            // The length byte counts the sub-command bytes that follow, which is 2 here.
            request.Add((byte)sendMsg.Count);
            request.AddRange(sendMsg);
            var response = await SendPacketAsync(request.ToArray());
            if (response != null)
            {
                // The mode byte is read at index 8 of the reply.
                int responseMinLen = 8;
                if (response != null && response.Length >= responseMinLen)
                {
                    var result = TecomProtocol.GetPpppResponse(response);
                    if (result == (byte)TecomProtocol.ResponsePppp.Command)
                    {
                        nacMode = (NacMode)TcUtility.GetByte(response, responseMinLen, 0);
                    }
                }
            }
            return nacMode;
        }

        /// <summary>
        /// Sets _userCapacity. Granite, Discovery and Neo get fixed values. Diamond and the other
        /// models ask the controller and keep the previous value when the answer is missing or not
        /// recognised.
        /// </summary>
        private async Task RequestMemoryCapacity()
        {
            if (_nodeType == PanelModel.Granite)
            {
                _userCapacity = 100;
            }
            else if (_nodeType == PanelModel.Discovery)
            {
                _userCapacity = 65535;
            }
            else if (_nodeType == PanelModel.Neo)
            {
                _userCapacity = 250000;
            }
            else if (_nodeType == PanelModel.Diamond)
            {
                // Diamond capacity query. The access-level byte is read at index 9 of the reply: 1
                // gives 65535 users and 2 gives 250000.
                var sendMsg = new List<byte>() { 0xAD, 0x01, 0x05 };
                var response = await SendPacketAsync(sendMsg.ToArray());
                // 37 09 41 AD 01 04  05 00 08 82 – ack
                int responseMinLen = 9 + 0;
                if (response != null && response.Length >= responseMinLen)
                {
                    var result = TecomProtocol.GetPpppResponse(response);
                    if (result == (byte)TecomProtocol.ResponsePppp.Command)
                    {
                        //37 09 C0  AD 01 05 01 28 F8 5D
                        var access_level = TcUtility.GetByte(response, responseMinLen, 0);
                        if (access_level == 0x01)
                        {
                            _userCapacity = 65535;
                        }
                        else if(access_level == 0x02)
                        {
                            _userCapacity = 250000;
                        }
                    }
                }
            }
            else 
            {
                // Capacity query for the remaining models. A value of 2 at index 9 raises the
                // capacity to 65535; any other value leaves it unchanged.
                List<byte> sendMsg = new List<byte>() { 0x7A, 0x00 };
                var response = await SendPacketAsync(sendMsg.ToArray());
                if (response != null)
                {
                    int responseMinLen = 9;
                    if (response != null && response.Length >= responseMinLen)
                    {
                        var result = TecomProtocol.GetPpppResponse(response);
                        if (result == (byte)TecomProtocol.ResponsePppp.Command)
                        {
                            int memory_capacity = TcUtility.GetByte(response, responseMinLen, 0);
                            if (memory_capacity == 2)//edb upgrade
                            {
                                _userCapacity = 65535;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queries capacity again and pushes the enrolment data, including the current key text,
        /// the model and the version, to the data service.
        /// </summary>
        public async Task UpdateLicenseStatusAsync()
        {
            await RequestMemoryCapacity();

            // backup logic: save it without response
            var encryptionKey = _encryptionKey != null ? System.Text.Encoding.UTF8.GetString(_encryptionKey) : string.Empty;
            await DataServiceClient.UpdatePanelEnrollDataAsync(ControllerId, encryptionKey, _nodeType, _userCapacity, _versionNumber);
        }

        /// <summary>
        /// Only NAC models are checked, and their version text must have exactly two dot-separated
        /// parts with a numeric second part of at least 800000. For example, "1.800123" passes,
        /// "1.799999" fails and "1.2.3" fails. All other models pass. The method completes
        /// synchronously.
        /// </summary>
        private Task<bool> IsRollingKeySupport(PanelModel hwNodeType, string version)
        {
            bool supported = true;
            if (TcUtility.IsNACModel(hwNodeType))
            {
                int minimumVersion = 800000;
                // An empty version fails, and the split below is then skipped.
                if (string.IsNullOrEmpty(version))
                {
                    supported = false;
                }
                if (supported)
                {
                    var versionElements = version.Split('.', StringSplitOptions.None);
                    if (versionElements.Length == 2 && int.TryParse(versionElements[1], out int minor))
                    {
                        supported = minor >= minimumVersion;
                    }
                    else
                    {
                        supported = false;
                    }
                }
            }
            if (!supported)
            {
                var reason = "Open connection: Unsupported controller version";
                _logger.LogDebug(reason);
            }
            return Task.FromResult(supported);
        }

        /// <summary>
        /// Checks the model and version reported by the hardware against the supported list and the
        /// values already known. On failure it raises a not-connected event with the reason and
        /// returns false; on success it stores both values.
        /// </summary>
        private async Task<bool> ValidateNodeTypeAsync(PanelModel hwNodeType, int verNumber)
        {
            string reason = string.Empty;
            var supportedModels = new List<PanelModel>() { PanelModel.ChallengerV10, PanelModel.Granite, PanelModel.Neo, PanelModel.Diamond, PanelModel.Discovery };
            // A model outside the list is rejected. A known model is only a mismatch when the
            // stored model is set, differs from the hardware, is Neo, and the hardware is not
            // Diamond. Other stored models accept any supported hardware model.
            if (!supportedModels.Contains(hwNodeType) || (_nodeType != default(PanelModel) && _nodeType != hwNodeType && _nodeType == PanelModel.Neo && hwNodeType != PanelModel.Diamond))
            {
                reason = supportedModels.Contains(hwNodeType) ? "Open connection failed: controller type mismatched" : "Open connection failed: unsupported controller type";
            }
            if (hwNodeType == PanelModel.Discovery)
            {
                // A Discovery must not report a lower version than the one stored. For example,
                // stored 105 and reported 100 is rejected. With no stored version the lifted
                // comparison is false, so the check passes.
                if (_versionNumber > verNumber)
                {
                    reason = "Open connection failed: controller version mismatched. Expected:" + TcUtility.GetVersionString(_versionNumber.Value) + ", got:" + TcUtility.GetVersionString(verNumber);
                }
            }
            if (!string.IsNullOrEmpty(reason))
            {
                await RaisePanelStatusChangedEvent(EventCode.EvPanelNotConnected, reason);
                return false;
            }
            // Both values are stored only after validation succeeds.
            _nodeType = hwNodeType;
            _versionNumber = verNumber;
            return true;
        }

        /// <summary>
        /// Picks the controller time zone. NAC models use the host's local zone and other models
        /// use the location id from enrolment. If the result differs from the current zone, the new
        /// zone id is reported to the data service.
        /// </summary>
        private async Task UpdateControllerTimezone(int locationTimezone)
        {
            var szLocationTimezone = _serviceResourceManager.GetSupportTimeZoneInfos();
            // Both lookups return null when nothing matches, and then no change is made.
            var newTimezone = TcUtility.IsNACModel(_nodeType) ? szLocationTimezone.FirstOrDefault(x => x.TzInfoId == TimeZoneInfo.Local.Id)
                                                              : szLocationTimezone.FirstOrDefault(x => x.Id == locationTimezone);

            if (newTimezone != null && newTimezone.TzInfoId != TimezoneId)
            {
                // When _timezoneChanged is set, the current zone is kept for conversions, but the
                // match is still reported to the data service.
                if (!_timezoneChanged)
                {
                    _logger.LogWarning($"Updating controller location timezone to {newTimezone.TzInfoId}");
                    _timezoneId = newTimezone.TzInfoId;
                }
                await DataServiceClient.UpdatePanelTimezoneAsync(ControllerId, newTimezone.Id);
            }
            // If no zone is known yet, the host's local zone is used.
            if (_timezoneId == null)
                _timezoneId = TimeZoneInfo.Local.Id;
        }

        /// <summary>
        /// Sends an EncryptionKey config request for the comms-channel device on the given path.
        /// </summary>
        private async Task RandomiseEncryptionKey(int pathNo)
        {
            await PanelCommsServiceClient.SendConfigRequestAsync(new SendConfigMsg() { ConfigCommand = ConfigCommand.EncryptionKey, DeviceUid = UidHelper.BuildDeviceUid(DeviceType.CommCh10, ControllerId, pathNo) });
        }
        #endregion Private Methods

        #region Protected methods
        /// <summary>
        /// Converts the panel timeout into the heartbeat interval by multiplying by 800. For
        /// example, 60 gives 48000 ms. A value of 0 keeps the current interval. Derived types can
        /// override this.
        /// </summary>
        protected virtual void ProcessHeartbeatTimeout(ushort panelHeartbeatTimeout)
        {
            if (panelHeartbeatTimeout > 0) HeartbeatInterval = panelHeartbeatTimeout * 800;
        }

        #endregion Protected methods

        #region Socket Receive
        private async Task ProcessIncommingSocketData()
        {
            // Check packet encryption and write to Tecom format
            DecryptPayloadBuffer();
            // Each pass takes one complete packet off the front of the buffer. The loop ends when
            // no complete packet remains or the buffer is empty.
            do
            {
                int eaten = 0;

                // Returns null while no full packet is present, and reports in eaten how many
                // bytes it consumed.
                var packet = TecomProtocol.ExtractPacket(_buffer, _byteRead, out eaten);
                _byteRead -= eaten;
                if (packet == null)
                    break;

                await ProcessPacket(packet.ToArray());

                // Moves the unconsumed bytes to the start of _buffer so the next extraction and
                // the next read work from index 0.
                if (eaten > 0 && _byteRead > 0)
                {
                    byte[] buff = new byte[_byteRead];
                    Array.Copy(_buffer, eaten, buff, 0, _byteRead);
                    Array.Copy(buff, 0, _buffer, 0, _byteRead);
                }

            } while (_byteRead > 0);
            // Re-arms the read after any leftover partial packet. The null-conditional ends the
            // chain once Disconnect has cleared the stream.
            _nwStream?.BeginRead(_buffer, _byteRead, _buffer.Length - _byteRead, new AsyncCallback(ReadCallback), null); // keep reading
        }

        /// <summary>
        /// Completion of each socket read. New bytes are added to _byteRead and processed; a read
        /// of zero bytes restarts the connection; a read error raises a not-connected event and
        /// terminates comms.
        /// </summary>
        private async void ReadCallback(IAsyncResult ar)
        {
            if (_nwStream != null && _nwStream.CanRead)
            {
                try
                {
                    int socketBytesRead = _nwStream.EndRead(ar);
                    _logger.LogDebug("Read {0} bytes from {1}", socketBytesRead, ControllerId);
                    // Zero bytes from EndRead means the remote side closed the stream.
                    if (socketBytesRead > 0)
                    {
                        _byteRead += socketBytesRead;
                        await ProcessIncommingSocketData();
                    }
                    else
                    {
                        await RestartConnection();
                    }
                }
                catch (Exception e)
                {
                    string errMessage = "Unable to read socket data";
                    _logger.LogWarning($"{errMessage} from panel {ControllerId}. {e.Message}. Please check panel setting.");
                    await RaisePanelStatusChangedEvent(EventCode.EvPanelNotConnected, errMessage);
                    await TerminateComms();
                }
            }
            else
            {
                // Invalid socket, terminate
                _logger.LogWarning($"Socket is invalid for panel {ControllerId}.");
                // A null or unreadable stream ends the session without raising a status event.
                await TerminateComms();
            }
        }

        /// <summary>
        /// Routes one plaintext packet. COS packets are published or deferred and never count as
        /// replies. Any other packet is stored as the reply only if its message number matches the
        /// one expected, and then the waiting sender is woken.
        /// </summary>
        private async Task ProcessPacket(byte[] packet)
        {
            _logger.LogDebug("<<== ({ControllerId}) {data}", ControllerId, TecomProtocol.GetDataInHex(packet));

            // The message number is at byte 4 of the header.
            var receivedMsgNum = TcUtility.GetByte(packet, 4, 0);

            // Cos packet is responded to panel before processing CoS
            if (TecomProtocol.GetPpppResponse(packet) == (int)TecomProtocol.ResponsePppp.Command && TcUtility.GetByte(packet, 5, 0) == 0x0F)
            {
                // Live COS packets are published only once Connected. Before that, the packet is
                // copied so that a later reuse of the buffer cannot change it.
                if (_commsState == PanelCommsState.Connected)
                {
                    await ProcessCosPacket(packet);
                }
                else
                {
                    _deferredCosPacket = new byte[packet.Length];
                    Array.Copy(packet, _deferredCosPacket, packet.Length);
                }
                return; // exit the method
            }

            _logger.LogDebug("Processed packet {recMsg}:{sentMsg}", receivedMsgNum, _sentMsgNum);
            // For example, if _sentMsgNum is 7, a reply numbered 7 is accepted and the next
            // request uses 8. While not connected and _sentMsgNum is 2, a reply with any number is
            // accepted and resets the counter from it. Replies that match neither rule are
            // dropped.
            if ((receivedMsgNum == _sentMsgNum) || ((_commsState != PanelCommsState.Connected) && (_sentMsgNum == 2)))
            {
                _repliedMessage = packet;
                // The next request number follows the reply's number, not the old counter, so the
                // two sides stay in step.
                _sentMsgNum = (byte)(receivedMsgNum + 1);
                _logger.LogDebug("Updating _sentMsgNum {_sentMsgNum}", _sentMsgNum);
                CheckForUltraSyncOptionsResponse(packet);
                // Only release if the Semaphore is not released
                if (_manualResetEvent.CurrentCount == 0)
                {
                    _manualResetEvent.Release();
                }
            }
        }
        #endregion Socket Receive

        #region CoS event

        /// <summary>
        /// Publishes a COS packet once per message number and acknowledges it to the panel. A
        /// repeat of the last published number is only acknowledged again.
        /// </summary>
        private async Task ProcessCosPacket(byte[] packet)
        {
            var receivedMsgNum = TcUtility.GetByte(packet, 4, 0);

            if (_previousCosMsgNum != receivedMsgNum)
            {
                // send to CoS event handling
                _logger.LogDebug($"Begin PublishCosEventAsync {ControllerId}");
                // The number is recorded and the ack is sent only if publishing succeeds. After a
                // failed publish the panel gets no ack, and a resent packet with the same number
                // is published again.
                if (await PublishCosEventAsync(ControllerId, packet))
                {
                    _previousCosMsgNum = receivedMsgNum;
                    _logger.LogDebug($"End PublishCosEventAsync {ControllerId}");
                    await SendNullAcknowledge(receivedMsgNum, TecomProtocol.ProtocolHeaderType.EncryptedCosAcknowledge);
                }
            }
            else
            {
                await SendNullAcknowledge(receivedMsgNum, TecomProtocol.ProtocolHeaderType.EncryptedCosAcknowledge);
                _logger.LogDebug("COS message has already been processed");
            }
        }

        /// <summary>
        /// The event payload is the packet as uppercase hex without separators; for example, bytes
        /// 0x37 0x09 become "3709". The priority is derived from the packet and the zone is the
        /// current _timezoneId.
        /// </summary>
        private async Task<bool> PublishCosEventAsync(int controllerId, byte[] cosPacket)
        {
            _logger.LogDebug($"Preparing message for {controllerId}");
            var chMsg = new CommsMsg() { ControllerId = controllerId, TimezoneId = _timezoneId, EventPriority = PanelService.GetEventPriority(cosPacket), Payload = BitConverter.ToString(cosPacket).Replace("-", "") };
            return await EventServiceClient.RaiseCosEventAsync(chMsg, WorkerId);
        }

        /// <summary>
        /// Sends a header-only packet with the given type and message number. The CRC is added low
        /// byte first, then the sync follower. It is used as the COS acknowledgement and as the
        /// keep-alive ping.
        /// </summary>
        private async Task SendNullAcknowledge(byte receivedMsgNum, TecomProtocol.ProtocolHeaderType type)
        {
            var bytes = new List<byte>();
            TecomProtocol.BuildHeader(bytes, type, _accountCode, receivedMsgNum);

            ushort checkSum = TecomProtocol.ComputeCRC(bytes.ToArray());
            bytes.Add((byte)checkSum);
            bytes.Add((byte)(checkSum >> 8));

            TecomProtocol.AddSyncFollower(bytes);

            await SendSocketDataAsync(bytes.ToArray(), true);
        }
        #endregion

        #region Encryption/Decryption methods

        /// <summary>
        /// With a key set, the output frame is a random 16-byte IV, the original length as two
        /// bytes high byte first, and the ciphertext of the data zero-padded to a multiple of 16.
        /// For example, 37 bytes gives padding 5, a 48-byte plaintext block and a 16+2+48 byte
        /// frame. With no key the data is returned unchanged.
        /// </summary>
        private byte[] EncryptPayload(byte[] data)
        {
            if (_encryptionKey?.Length > 0)
            {
                int payloadLen = data.Length;
                int padding = data.Length % 16;
                // The new array is zero-filled, so the padding bytes after the copied data are
                // zeros.
                byte[] encryptPayload = new byte[padding > 0 ? 16 - padding + payloadLen : payloadLen];

                Array.Copy(data, 0, encryptPayload, 0, payloadLen);

                byte[] tmpIv = new byte[16];
                // generates a random IV for each encrypted packet
                RandomNumberGenerator.Fill(tmpIv);

                var encryptResult = CryptoHelper.EncryptByteArray(encryptPayload, _encryptionKey, tmpIv);
                var finalPacket = new byte[tmpIv.Length + 2 + encryptResult.Length];

                Array.Copy(tmpIv, 0, finalPacket, 0, tmpIv.Length);
                finalPacket[tmpIv.Length] = (byte)(payloadLen >> 8);
                finalPacket[tmpIv.Length + 1] = (byte)(payloadLen);
                Array.Copy(encryptResult, 0, finalPacket, tmpIv.Length + 2, encryptResult.Length);

                return finalPacket;
            }

            // Without a key the same array is returned, not a copy.
            return data;

        }

        #endregion

        #region Log Packet
        /// <summary>
        /// Entity-type labels shared by the 0x25 request decoder and the 0x98 entity-name decoder.
        /// Types that are not listed print as not defined.
        /// </summary>
        private Dictionary<byte, string> entityTypeDict = new Dictionary<byte, string>{
            {0x11, "Time zone"}, {0x12, "Holiday"}, {0x13, "Door group"}, {0x15, "Floor group"}, {0x28, "Door"},
            {0x30, "Input"}, {0x31, "Area"}, {0x33, "DGP"}, {0x34, "Alarm group"}, {0x3A, "User category"}, {0x3B, "Relay"},
            {0x3C, "Auto Access Secure"}, {0x3D, "Area Linking Record"}, {0x3E, "Input Shunt"}, {0x3F, "Soft Timezone"},
            {0x40, "Comms Path(Discovery)"}, {0x4B, "Macro logic"}, {0x70, "Area group"}, {0x75, "Automation zone"},
            {0x99, "Event flag names"}, {0xB1, "DVR Name"}, {0xB2, "Holiday Type"}, {0xB3, "Floor"}, {0xB4, "Region"}
        };

        /// <summary>
        /// Reads plainText[idx + offset]. When that byte is 0x5E, idx is advanced by one, which
        /// shifts every later read of the same decoder. For example, if plainText[7] is 0x5E and is
        /// read at idx 7, offset 0, idx becomes 8, so a read at offset 1 then takes plainText[9].
        /// It throws when the index runs past the array.
        /// </summary>
        private byte GetLogByte(byte[] plainText, ref int idx, int offset)
        {
            var retVal = plainText[idx + offset];
            if (retVal == 0x5E) idx = idx + 1;
            return retVal;
        }

        /// <summary>
        /// Builds one dump line: a newline, offset spaces, then the name padded so the string up to
        /// the name is 21 characters (newline included), then ": text". For example, offset 4 and
        /// "message #" give 14 characters, padded with 7 spaces, so the colon lands after 20
        /// visible columns.
        /// </summary>
        private string format_line(int offset, string name, string text)
        {
            string retVal = new string("\n");
            for (int i = 0; i < offset; i++)
            {
                retVal += " ";
            }
            retVal += name;
            while (retVal.Length < 21)
                retVal += " ";
            retVal = retVal + ": " + text;

            return retVal;
        }

        /// <summary>
        /// Fixed label only; no payload bytes are read.
        /// </summary>
        private string log_0x01(byte msgType, byte[] plainText, int idx)
        {
            return format_line(4, "message type", "0x01 Connection Control");
        }

        /// <summary>
        /// System-action decoder. The sub-type is the first payload byte. For DGP and RAS isolate
        /// or de-isolate, each remaining byte up to len is printed as a unit number.
        /// </summary>
        private string log_0x07(byte msgType, byte[] plainText, int idx, byte len)
        {
            var retVal = format_line(4, "message type", "0x07 System Action");
            var sub_type = GetLogByte(plainText, ref idx, 0);
            switch (sub_type)
            {
                case 1:
                    retVal += format_line(8, "sub type", "1 - Isolate DGP");
                    // Offsets 1..len-1 are unit numbers; len counts the sub-type byte too.
                    for (int i = 1; i < len; i++)
                    {
                        retVal += format_line(8, "DGP #", $"{GetLogByte(plainText, ref idx, i)}");
                    }
                    break;
                case 2:
                    retVal += format_line(8, "sub type", "2 - De-Isolate DGP");
                    for (int i = 1; i < len; i++)
                    {
                        retVal += format_line(8, "DGP #", $"{GetLogByte(plainText, ref idx, i)}");
                    }
                    break;
                case 3:
                    retVal += format_line(8, "sub type", "3 - DGP Battery Test");
                    break;
                case 4:
                    retVal += format_line(8, "sub type", "4 - Isolate RAS");
                    for (int i = 1; i < len; i++)
                    {
                        retVal += format_line(8, "RAS #", $"{GetLogByte(plainText, ref idx, i)}");
                    }
                    break;
                case 5:
                    retVal += format_line(8, "sub type", "5 - De-Isolate RAS");
                    for (int i = 1; i < len; i++)
                    {
                        retVal += format_line(8, "RAS #", $"{GetLogByte(plainText, ref idx, i)}");
                    }
                    break;
                case 0x0B:
                    retVal += format_line(8, "sub type", "0xB - Initiate communication path test call"); break;
                case 0x0C:
                    retVal += format_line(8, "sub type", "0xC - Reset poll errors"); break;
                case 0x0D:
                    retVal += format_line(8, "sub type", "0xD - Set camera count"); break;
                case 0x0E:
                    retVal += format_line(8, "sub type", "0xE - Path event buffer reset"); break;
                default:
                    retVal += format_line(8, "sub type", $"{sub_type} - not defined in protocol document"); break;
            }
            return retVal;
        }

        private string log_0x18(byte msgType, byte[] plainText, int idx)
        {
            return format_line(4, "message type", "0x18 V10-Time/Date");
        }

        private string log_0x19(byte msgType, byte[] plainText, int idx)
        {
            return format_line(4, "message type", "0x19 V10-Time/Date Clock Correction");
        }

        private string log_0x23(byte msgType, byte[] plainText, int idx)
        {
            return format_line(4, "message type", "0x23 Request Version Number of a Remote Unit");
        }

        /// <summary>
        /// Decodes a record-upload request. The first payload byte is the record sub-type. Entity
        /// names (0x98) and extended door, controller and lift options (0xA2–0xA4) have their
        /// second and later bytes decoded; other sub-types are only looked up in the table.
        /// </summary>
        private string log_0x25(byte msgType, byte[] plainText, int idx)
        {
            var retVal = format_line(4, "message type", $"0x{msgType:X2} Request Database Record Upload");
            byte sub_type = GetLogByte(plainText, ref idx, 0);
            Dictionary<byte, string> sub_type_dict = new Dictionary<byte, string>{
                {0x11, "Time zone record"}, {0x12, "Holiday Record"}, {0x13, "Door Group Record"},
                {0x71, "Extended Door Group Record"}, {0x15, "Floor Group Record"},
                {0x17, "User Record"}, {0x18, "Time/Date"}, {0x19, "Clock Correction Record"}, {0x1A, "Panel-Link Record"},
                {0x1B, "Panel-Link Event Mapping"}, {0x1C, "Panel-Link Relay Mapping"}, {0x1D, "Request User"},
                {0x27, "Door/Lift Controller Record {use unit shell packet}"},
                {0x28, "Door Option Record {use unit shell packet}"},
                {0x29, "Lift Option Record {use unit shell packet}"},
                {0x2C, "Cat Timer/Counters"},
                {0x30, "Input Record"}, {0x31, "Area Record"}, {0x32, "RAS Record"}, {0x33, "DGP Record"},
                {0x34, "Alarm Group Record"}, {0x35, "Time Record"}, {0x36, "System Options Record"},
                {0x37, "Communications Record"}, {0x38, "Ultrasync Settings"}, {0x39, "Auto Reset Record"}, {0x3A, "User Category Record"},
                {0x3B, "Relay Record"}, {0x3C, "Auto Access/Secure Record"}, {0x3D, "Area Linking Record"},
                {0x3E, "Input Shunt Record"}, {0x3F, "Soft Time Zone Record"}, {0x40, "Comms Path Setup Record"},
                {0x41, "Vault Area Record"}, {0x42, "User Record without user name"}, {0x43, "Customer RAS Display Record"},
                {0x44, "Alarm Buffer Pointers"}, {0x45, "Alarm Buffer Record"}, {0x46, "Access Buffer Pointers"},
                {0x47, "Access Buffer Record"}, {0x48, "Battery Test Record"}, {0x49, "Maintenance Record"},
                {0x4A, "Security Password Record"}, {0x4B, "Macro Logic Record"}, {0x4C, "Door Controller Macro Logic Record"},
                {0x4D, "Mobile Data Option Record"}, {0x4E, "Panel-Link Program RAS Record"}, {0x4F, "Security Password Attempts Record"},
                {0x50, "Summary Event Record"}, {0x55, "Alarm Reset Levels (Not used)"}, {0x56, "Detector Control (Not used)"},
                {0x57, "Detector Status (Not used)"}, {0x5B, "Site Number (Not used)"}, {0x5C, "Check-In Record (Not used)"},
                {0x5D, "Point Signal Margin (Not used)"}, {0x5E, "Device Status (Not used)"}, {0x5F, "DGP Status (Not used)"},
                {0x70, "Area Group Record"}, {0x74, "V10 Standard DGP Record"}, {0x75, "Automation Zone Record"},
                {0x76, "Door Event Flag Trigger Records"}, {0x92, "IP Receiver Record"},
                {0x98, "Entity Names"}, {0xA2, "Door Options"}, {0xA3, "Challenger 10 Door Controller DGP"}, {0xA4, "Lift Options"},
                {0xA6, "Spy Options Record"},
                {0xA8, "Challenger Door/Lift Record"}
            };
            string entity_name = new string("");
            switch (sub_type)
            {
                case 0x98:
                    // The indexer is safe here because 0x98 is a key of sub_type_dict.
                    retVal += format_line(8, "sub type", $"0x{sub_type:X2} {sub_type_dict[sub_type]}");
                    byte entity_type = GetLogByte(plainText, ref idx, 1);
                    if (!entityTypeDict.TryGetValue(entity_type, out entity_name))
                    {
                        entity_name = "not defined in protocol document";
                    }
                    retVal += format_line(8, "entity type", $"0x{entity_type:X2} {entity_name}");
                    break;
                case 0xA2:
                    retVal += format_line(8, "sub type", $"0x{sub_type:X2} {sub_type_dict[sub_type]}");
                    entity_type = GetLogByte(plainText, ref idx, 1);
                    switch (entity_type)
                    {
                        case 1:
                            retVal += format_line(8, "sub type", $"1 - Door access options"); break;
                        case 2:
                            retVal += format_line(8, "sub type", $"2 - Door shunt / egress / Passback"); break;
                        case 3:
                            retVal += format_line(8, "sub type", $"3 - Hardware options"); break;
                        case 4:
                            retVal += format_line(8, "sub type", $"4 - Assigned readers"); break;
                        case 5:
                            retVal += format_line(8, "sub type", $"5 - User Defined Door Override Timezone"); break;
                        case 6:
                            retVal += format_line(8, "sub type", $"6 - Alarm control"); break;
                        case 7:
                            retVal += format_line(8, "sub type", $"7 - Alarm control levels"); break;
                        case 9:
                            retVal += format_line(8, "sub type", $"9 - User Defined Low Security Timezone (not defined in protocol document)"); break;
                        default:
                            retVal += format_line(8, "sub type", $"{entity_type} - not defined in protocol document"); break;
                    }
                    // Door-range sub-types carry start and end door bytes. Readers (4) and alarm
                    // levels (7) carry a door number followed by a start and end.
                    if (entity_type == 1 || entity_type == 2 || entity_type == 3 || entity_type == 5 || entity_type == 6)
                    {
                        retVal += format_line(8, "door start", $"{GetLogByte(plainText, ref idx, 2)}");
                        retVal += format_line(8, "door end", $"{GetLogByte(plainText, ref idx, 3)}");
                    }
                    else if (entity_type == 4)
                    {
                        retVal += format_line(8, "door #", $"{GetLogByte(plainText, ref idx, 2)}");
                        retVal += format_line(8, "reader start", $"{GetLogByte(plainText, ref idx, 3)}");
                        retVal += format_line(8, "reader end", $"{GetLogByte(plainText, ref idx, 4)}");
                    }
                    else if (entity_type == 7)
                    {
                        retVal += format_line(8, "door #", $"{GetLogByte(plainText, ref idx, 2)}");
                        retVal += format_line(8, "level start", $"{GetLogByte(plainText, ref idx, 3)}");
                        retVal += format_line(8, "level end", $"{GetLogByte(plainText, ref idx, 4)}");
                    }
                    break;
                case 0xA3:
                    retVal += format_line(8, "sub type", $"0x{sub_type:X2} {sub_type_dict[sub_type]}");
                    entity_type = GetLogByte(plainText, ref idx, 1);
                    switch (entity_type)
                    {
                        case 1:
                            retVal += format_line(8, "sub header", $"1 - Controller options - No Additional bytes specified"); break;
                        case 2:
                            retVal += format_line(8, "sub header", $"2 - Input mapping - Singe byte range start and end"); break;
                        case 3:
                            retVal += format_line(8, "sub header", $"3 - Output mapping - Singe byte range start and end"); break;
                        case 4:
                            retVal += format_line(8, "sub header", $"4 - Direct mode timezones - Two byte range "); break;
                        case 5:
                            retVal += format_line(8, "sub header", $"5 - Direct mode users - Three byte range"); break;
                        case 6:
                            retVal += format_line(8, "sub header", $"6 - Direct mode Door group - Two byte range"); break;
                        case 7:
                            retVal += format_line(8, "sub header", $"7 - Direct mode floor group - Two byte range"); break;
                        case 9:
                            retVal += format_line(8, "sub header", $"9 - Direct mode holiday - Singe byte range start and end"); break;
                        case 10:
                            retVal += format_line(8, "sub header", $"10 - Scheduled action - Singe byte range start and end"); break;
                        case 11:
                            retVal += format_line(8, "sub header", $"11 - Assigned DGPs - Singe byte range start and end"); break;
                        case 12:
                            retVal += format_line(8, "sub header", $"12 - Assigned RAS - Singe byte range start and end"); break;
                        case 13:
                            retVal += format_line(8, "sub header", $"13 - Network access controller mode - No Additional bytes specified"); break;
                        case 14:
                            retVal += format_line(8, "sub header", $"14 - Region configuration - Singe byte range start and end"); break;
                        case 15:
                            retVal += format_line(8, "sub header", $"15 - Controller alarm control level - Singe byte range start and end"); break;
                        case 16:
                            retVal += format_line(8, "sub header", $"16 - Controller Advanced options - No Additional bytes specified"); break;
                        case 17:
                            retVal += format_line(8, "sub header", $"17 - Lift Control Levels - Singe byte range start and end"); break;
                        case 19:
                            retVal += format_line(8, "sub header", $"19 - Bus Configuration - Singe byte range start and end"); break;
                        case 20:
                            retVal += format_line(8, "sub header", $"20 - Assigned Peripherals - Singe byte range start and end"); break;
                        default:
                            retVal += format_line(8, "sub header", $"{entity_type} - not defined in protocol document"); break;
                    }
                    // Range width depends on the sub-header: single-byte ranges, two-byte ranges
                    // for 4 and 6, three-byte ranges for 5, and a segment byte plus two-byte range
                    // for 7. Other values print no range.
                    switch (entity_type)
                    {
                        case 2:
                        case 3:
                        case 9:
                        case 10:
                        case 11:
                        case 12:
                        case 14:
                        case 15:
                        case 17:
                        case 19:
                        case 20:
                            retVal += format_line(8, "range start", $"{GetLogByte(plainText, ref idx, 2)}");
                            retVal += format_line(8, "range end", $"{GetLogByte(plainText, ref idx, 3)}");
                            break;
                        case 4:
                        case 6:
                            // Two-byte values are little-endian; for example, bytes 0x2C then 0x01
                            // give 300.
                            retVal += format_line(8, "range start", $"{GetLogByte(plainText, ref idx, 2) + (GetLogByte(plainText, ref idx, 3) << 8)}");
                            retVal += format_line(8, "range end", $"{GetLogByte(plainText, ref idx, 4) + (GetLogByte(plainText, ref idx, 5) << 8)}");
                            break;
                        case 5:
                            // Three-byte little-endian; for example, 0x01 0x00 0x01 gives 65537.
                            retVal += format_line(8, "range start", $"{GetLogByte(plainText, ref idx, 2) + (GetLogByte(plainText, ref idx, 3) << 8) + (GetLogByte(plainText, ref idx, 4) << 16)}");
                            retVal += format_line(8, "range end", $"{GetLogByte(plainText, ref idx, 5) + (GetLogByte(plainText, ref idx, 6) << 8) + (GetLogByte(plainText, ref idx, 7) << 16)}");
                            break;
                        case 7:
                            // Floor group ranges are preceded by a segment byte, so the two-byte
                            // start and end begin one byte later than for cases 4 and 6.
                            retVal += format_line(8, "segment", $"{GetLogByte(plainText, ref idx, 2)}");
                            retVal += format_line(8, "range start", $"{GetLogByte(plainText, ref idx, 3) + (GetLogByte(plainText, ref idx, 4) << 8)}");
                            retVal += format_line(8, "range end", $"{GetLogByte(plainText, ref idx, 5) + (GetLogByte(plainText, ref idx, 6) << 8)}");
                            break;
                    }
                    break;
                case 0xA4:
                    retVal += format_line(8, "sub type", $"0x{sub_type:X2} {sub_type_dict[sub_type]}");
                    entity_type = GetLogByte(plainText, ref idx, 1);
                    switch (entity_type)
                    {
                        case 1:
                            retVal += format_line(8, "sub type", $"1 - Lift options"); break;
                        case 2:
                            retVal += format_line(8, "sub type", $"2 - Floor output mapping"); break;
                        case 3:
                            retVal += format_line(8, "sub type", $"3 - Floor input mapping"); break;
                        case 4:
                            retVal += format_line(8, "sub type", $"4 - High level lift options"); break;
                        case 5:
                            retVal += format_line(8, "sub type", $"5 - User Defined Lift Override"); break;
                        case 6:
                            retVal += format_line(8, "sub type", $"6 - User defined Lifty Security Key Override"); break;
                        default:
                            retVal += format_line(8, "sub type", $"{entity_type} - not defined in protocol document"); break;
                    }
                    // Every lift sub-type prints a lift number. Floor output and input mappings
                    // add a single-byte range after it.
                    retVal += format_line(8, "lift #", $"{GetLogByte(plainText, ref idx, 2)}");
                    if (entity_type == 2 || entity_type == 3)
                    {
                        retVal += format_line(8, "range start", $"{GetLogByte(plainText, ref idx, 3)}");
                        retVal += format_line(8, "range end", $"{GetLogByte(plainText, ref idx, 4)}");
                    }
                    break;
                // Sub-types without special handling are printed with their table name, or as not
                // defined.
                default:
                    if (!sub_type_dict.TryGetValue(sub_type, out entity_name))
                    {
                        entity_name = "not defined in protocol document";
                    }
                    retVal += format_line(8, "sub type", $"0x{sub_type:X2} {entity_name}");
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Input record decoder. The first two payload bytes are a little-endian input index. A
        /// two-byte payload is a delete, where index 0 means all inputs. Otherwise the test-type
        /// byte at offset 5 is shown.
        /// </summary>
        private string log_0x30(byte msgType, byte[] plainText, int idx, byte len)
        {
            var retVal = format_line(4, "message type", "0x30 V10-Input Record");
            int index = GetLogByte(plainText, ref idx, 0) + (GetLogByte(plainText, ref idx, 1) << 8);
            if (len == 2)
            {
                if (index == 0)
                    retVal += " (Delete input #All)";
                else
                    retVal += $" (Delete input #{index})";
            }
            else
            {
                var test_type = new Dictionary<byte, string>();
                test_type.Add(0x00, "No testing");
                test_type.Add(0x01, "Test during access test");
                test_type.Add(0x02, "Test during access and secure test");
                test_type.Add(0x03, "Test during secure test");
                test_type.Add(0x04, "Set event flag 13 during access test");
                test_type.Add(0x05, "Set pre-alarm during access test");
                // The test type is the sixth payload byte; values outside 0–5 print as not
                // defined.
                var type = GetLogByte(plainText, ref idx, 5);
                string test_type_name;
                if (!test_type.TryGetValue(type, out test_type_name))
                {
                    test_type_name = "??? not defined in protocol document";
                }
                retVal += format_line(8, "test type", $"0x{type:X2} " + test_type_name);
            }
            return retVal;
        }

        /// <summary>
        /// DGP record decoder. Only the one-byte delete form is expanded, where 0 means all DGPs;
        /// longer records show just the type line.
        /// </summary>
        private string log_0x33(byte msgType, byte[] plainText, int idx, byte len)
        {
            var retVal = format_line(4, "message type", "0x33 V10-DGP Record");
            if (len == 1)
            {
                var index = GetLogByte(plainText, ref idx, 0);
                if (index == 0)
                    retVal += " (Delete DGP #All)";
                else
                    retVal += $" (Delete DGP #{index})";
            }
            return retVal;
        }

        /// <summary>
        /// Communication record decoder. It shows the board location from the first payload byte
        /// and the interface type from the second, each against its own label table.
        /// </summary>
        private string log_0x37(byte msgType, byte[] plainText, int idx, byte len)
        {
            var retVal = format_line(4, "message type", "0x37 V10-Communication Records");
            var interface_type = new Dictionary<byte, string>{
                {0x00, "Disabled"}, {0x01, "Onboard no Ethernet"}, {0x02, "Onboard with Ethernet"},
                {0x03, "TS1091 Challenger 10 RS232 interface"}, {0x04, "TS1099 Challenger 10 RS232 and Ethernet interface"},
                {0x05, "TS0xxxx Challenger 10 RS232, Ethernet and WiFi interface"}, {0x06, "TS1053 Challenger 10 dual SIM 3G interface"},
                {0x07, "UltraSync interface"}, {0x08, "TS1054 Challenger 10 dual SIM 4G interface"},
                {0x09, "TS1054U Challenger 10 single SIM 4G interface"}, {0x0A, "Discovery 4G module" }
            };
            var board_location = new Dictionary<byte, string>();
            board_location.Add(0x00, "Delete All");
            board_location.Add(0x01, "Onboard");
            board_location.Add(0x02, "Expander 1");
            board_location.Add(0x03, "Expander 2");
            board_location.Add(0x04, "Expander 3");
            board_location.Add(0x06, "USB 1");
            board_location.Add(0x07, "USB 2");

            var location = GetLogByte(plainText, ref idx, 0);
            string location_name;
            if (!board_location.TryGetValue(location, out location_name))
            {
                location_name = "??? not defined in protocol document";
            }
            retVal += format_line(8, "board location", $"0x{location:X2} " + location_name);

            var type = GetLogByte(plainText, ref idx, 1);
            string type_name;
            if (!interface_type.TryGetValue(type, out type_name))
            {
                type_name = "??? not defined in protocol document";
            }
            retVal += format_line(8, "interface type", $"0x{type:X2} " + type_name);

            return retVal;
        }

        /// <summary>
        /// UltraSync settings decoder. The first payload byte selects the settings block. Only
        /// block 0x08 (filter and test call) is expanded field by field.
        /// </summary>
        private string log_0x38(byte msgType, byte[] plainText, int idx)
        {
            var retVal = format_line(4, "message type", "0x38 Ultrasync Settings");
            var interface_type = new Dictionary<byte, string>{
                {0x01, "Reserved"}, {0x02, "Interface Settings"}, {0x03, "Preferred Path URL 1"}, {0x04, "Preferred URL 2"},
                {0x05, "Alternate Path URL 1"}, {0x06, "Alternate URL 2"}, {0x07, "Report Settings"}, {0x08, "Filter and Test call settings"}
            };
            var interface_type_num = GetLogByte(plainText, ref idx, 0);
            string interface_type_name;
            if (!interface_type.TryGetValue(interface_type_num, out interface_type_name))
            {
                interface_type_name = "??? not defined in protocol document";
            }
            retVal += format_line(8, "interface", $"0x{interface_type_num:X2} " + interface_type_name);

            if (interface_type_num == 0x08)
            {
                retVal += format_line(8, "filter area", $"{GetLogByte(plainText, ref idx, 1)}");
                retVal += format_line(8, "filter area group", $"{GetLogByte(plainText, ref idx, 2)}");
                retVal += format_line(8, "event tz", $"{GetLogByte(plainText, ref idx, 3)}");
                retVal += format_line(8, "multi-break time", $"{GetLogByte(plainText, ref idx, 4)}");

                var option_1 = GetLogByte(plainText, ref idx, 5);
                retVal += format_line(8, "format and filter options", $"0x{option_1:X2}");
                // Each BIT line prints one bit of the options byte, shifted down to 0 or 1; for
                // example, 0x05 shows bits 0 and 2 as 1 and the rest as 0.
                retVal += format_line(10, "BIT 0 - Report Alarm Events", $"{(byte)(option_1 & 0x01)}");
                retVal += format_line(10, "BIT 1 - Report Connection Event", $"{(byte)((option_1 >> 1) & 0x01)}");
                retVal += format_line(10, "BIT 2 - System Alarms Report", $"{(byte)((option_1 >> 2) & 0x01)}");
                retVal += format_line(10, "BIT 3 - Send Events Outside of TZ", $"{(byte)((option_1 >> 3) & 0x01)}");
                retVal += format_line(10, "BIT 4 – Common open/close", $"{(byte)((option_1 >> 4) & 0x01)}");
                retVal += format_line(10, "BIT 5 - Report communication event", $"{(byte)((option_1 >> 5) & 0x01)}");

                var option_2 = GetLogByte(plainText, ref idx, 6);
                retVal += format_line(8, "format and filter options 2", $"0x{option_2:X2}");
                retVal += format_line(10, "BIT 0 - Report Access Events", $"{(byte)(option_2 & 0x01)}");
                retVal += format_line(10, "BIT 1 - Remove unsent events", $"{(byte)((option_2 >> 1) & 0x01)}");
                retVal += format_line(10, "BIT 2 - Multi-break alarms", $"{(byte)((option_2 >> 2) & 0x01)}");
                retVal += format_line(10, "BIT 3 - Multi-break restores", $"{(byte)((option_2 >> 3) & 0x01)}");
                retVal += format_line(10, "BIT 4 – Report open/close", $"{(byte)((option_2 >> 4) & 0x01)}");
                retVal += format_line(10, "BIT 5 - Disarm clears pending alarms", $"{(byte)((option_2 >> 5) & 0x01)}");

                retVal += format_line(8, "test options", $"{GetLogByte(plainText, ref idx, 7)}");
                retVal += format_line(8, "test call hour", $"{GetLogByte(plainText, ref idx, 8)}");
                retVal += format_line(8, "test call min", $"{GetLogByte(plainText, ref idx, 9)}");
                retVal += format_line(8, "test call day", $"{GetLogByte(plainText, ref idx, 10)}");
            }
            return retVal;
        }

        /// <summary>
        /// Comms path setup decoder. Only the sub-type byte is shown. Sub-type 0x03 is the form
        /// CheckAndUpdateEncryptionKeyAsync inspects on outgoing packets.
        /// </summary>
        private string log_0x40(byte msgType, byte[] plainText, int idx)
        {
            var retVal = format_line(4, "message type", "0x40 Communications path setup record");
            var sub_type_dict = new Dictionary<byte, string>{
                {0x00, "Common Path Setting"}, {0x01, "Path Phone Numbers"}, {0x02, "Path IP Settings"}, {0x03, "Path Encryption Settings"},
                {0x04, "Status Report event pointers - Internal use"}, {0x05, "Authenticated user/site name and password configuration"}
            };
            var sub_type_num = GetLogByte(plainText, ref idx, 0);
            string sub_type;
            if (!sub_type_dict.TryGetValue(sub_type_num, out sub_type))
            {
                sub_type = "??? not defined in protocol document";
            }
            retVal += format_line(8, "sub-type", $"0x{sub_type_num:X2} " + sub_type);
            return retVal;
        }

        private string log_0x4C(byte msgType, byte[] plainText, int idx)
        {
            return format_line(4, "message type", "0x4C V10 - Door Controller Macro Logic Record");
        }

        private string log_0x64(byte msgType, byte[] plainText, int idx)
        {
            return format_line(4, "message type", "0x64 Recall DGP Status");
        }

        private string log_0x76(byte msgType, byte[] plainText, int idx)
        {
            return format_line(4, "message type", "0x76 Door Event Flag Trigger record");
        }

        /// <summary>
        /// Entity-name record decoder; the meaning depends on the payload length. 0 means delete
        /// everything, 1 means delete all of one entity type, 3 means delete one entity by type and
        /// two-byte little-endian number, and any other length is a set.
        /// </summary>
        private string log_0x98(byte msgType, byte[] plainText, int idx, byte len)
        {
            var retVal = format_line(4, "message type", "0x98 Entity Name Record");
            if (len == 0)
            {
                retVal += " (Delete All)";
            }
            else
            {
                byte entityType;
                if (len == 1)
                {
                    entityType = GetLogByte(plainText, ref idx, 0);
                    string entity_name;
                    if (!entityTypeDict.TryGetValue(entityType, out entity_name))
                    {
                        entity_name = "??? not defined in protocol document";
                    }
                    retVal += " (Delete " + entity_name + " #All)";
                }
                else if (len == 3)
                {
                    entityType = GetLogByte(plainText, ref idx, 0);
                    string entity_name;
                    if (!entityTypeDict.TryGetValue(entityType, out entity_name))
                    {
                        entity_name = "??? not defined in protocol document";
                    }
                    retVal += $" (Delete {entity_name} #{GetLogByte(plainText, ref idx, 1) + (GetLogByte(plainText, ref idx, 2) << 8)})";
                }
                else
                {
                    entityType = GetLogByte(plainText, ref idx, 0);
                    string entity_name;
                    if (!entityTypeDict.TryGetValue(entityType, out entity_name))
                    {
                        entity_name = "??? not defined in protocol document";
                    }
                    retVal += " (Set " + entity_name + ")";
                }
            }
            return retVal;
        }

        /// <summary>
        /// Decodes the options byte of an extended door delete. It works on a local copy of the
        /// index, so the 0x5E skipping inside does not move the caller's idx. Option 3 adds the
        /// individual item number from the next byte.
        /// </summary>
        private string log_0xA2_delete_options(int options_idx, byte[] plainText, string name_for_0_option, string name_for_individual)
        {
            string retVal = new string("");
            int i = options_idx;
            var option = GetLogByte(plainText, ref i, 0);
            switch (option)
            {
                case 0:
                    retVal += format_line(8, "options", "0 – " + name_for_0_option); break;
                case 1:
                case 2:
                    retVal += format_line(8, "options", $"{option} - Reserved"); break;
                case 3:
                    retVal += format_line(8, "options", "3 – Delete individual");
                    retVal += format_line(8, name_for_individual + " #", $"{GetLogByte(plainText, ref i, 1)}");
                    break;
                default:
                    retVal += format_line(8, "options", $"{option} - not defined in protocol document"); break;
            }
            return retVal;
        }

        /// <summary>
        /// User record decoder. A one-byte payload is a completion marker. A two-byte payload is a
        /// delete of the little-endian user number, where 0 means all users. Any length other than
        /// 2 is decoded as a full user record.
        /// </summary>
        private string log_0x1D(byte msgType, byte[] plainText, int idx, byte len)
        {
            var retVal = format_line(4, "message type", "0x1D User Record");
            if (len == 1)
            {
                retVal += format_line(8, "complete", $"{GetLogByte(plainText, ref idx, 0)} User Record Complete");
            }
            if (len == 2)
            {
                var index = GetLogByte(plainText, ref idx, 0) + (GetLogByte(plainText, ref idx, 1) << 8);
                retVal += format_line(8, "user #", index == 0 ? $"{index} delete all users" : $"{index} delete user");
            }
            else
            {
                var index = GetLogByte(plainText, ref idx, 0) + (GetLogByte(plainText, ref idx, 1) << 8);
                retVal += format_line(8, "user #", $"{index}");
                retVal += format_line(8, "door group", $"{GetLogByte(plainText, ref idx, 2)}");
                retVal += format_line(8, "floor group", $"{GetLogByte(plainText, ref idx, 3)}");
                retVal += format_line(8, "alarm group", $"{GetLogByte(plainText, ref idx, 4)}");
                retVal += format_line(8, "user flag", $"{GetLogByte(plainText, ref idx, 5)}");
                // The PIN bytes are read but not printed. Reading them keeps the 0x5E index
                // shifting consistent for the fields after them.
                for (int i = 6; i <= 10; i++)
                {
                    GetLogByte(plainText, ref idx, i);
                }
                retVal += format_line(8, "PIN", "*****");
                retVal += format_line(8, "PIN length", $"{GetLogByte(plainText, ref idx, 11)}");
                string name = new string("");
                // The user name is the 16 bytes at offsets 19–34, each byte cast straight to a
                // char.
                for (int i = 19; i < 35; i++)
                {
                    name += (char)GetLogByte(plainText, ref idx, i);
                }
                retVal += format_line(8, "user name", name);
            }
            return retVal;
        }

        /// <summary>
        /// Extended door options decoder. A payload of four bytes or fewer is treated as a delete,
        /// whose options byte follows the sub-type and door bytes. Longer payloads print the door
        /// number, and for access options whether it is a door or a lift.
        /// </summary>
        private string log_0xA2(byte msgType, byte[] plainText, int idx, byte len)
        {
            var retVal = format_line(4, "message type", "0xA2 Extended Door Options Record");
            byte sub_type = GetLogByte(plainText, ref idx, 0);
            bool deletionPacket = len <= 4;

            switch (sub_type)
            {
                case 1:
                    retVal += format_line(8, "sub type", "1 - Door Access Options");
                    if (deletionPacket)
                    {
                        // idx + 2 skips the sub-type and door number to reach the options byte.
                        retVal += log_0xA2_delete_options(idx + 2, plainText, "Delete access options records for all doors", "door");
                    }
                    break;
                case 2:
                    retVal += format_line(8, "sub type", "2 - Door Shunt, Passback & Egress");
                    if (deletionPacket)
                    {
                        retVal += log_0xA2_delete_options(idx + 2, plainText, "Delete for all doors", "door");
                    }
                    break;
                case 3:
                    retVal += format_line(8, "sub type", "3 - Hardware Options");
                    if (deletionPacket)
                    {
                        retVal += log_0xA2_delete_options(idx + 2, plainText, "Delete for all doors", "door");
                    }
                    break;
                case 4:
                    retVal += format_line(8, "sub type", "4 - Assigned Readers");
                    if (deletionPacket)
                    {
                        retVal += format_line(8, "door #", $"{GetLogByte(plainText, ref idx, 1)}");
                        retVal += format_line(8, "reader #", $"{GetLogByte(plainText, ref idx, 2)} - Always 0");
                        // Assigned-reader deletes carry door and reader bytes first, so the
                        // options byte is one position later, at idx + 3.
                        retVal += log_0xA2_delete_options(idx + 3, plainText, "Delete for all readers", "reader");
                    }
                    break;
                case 5:
                    retVal += format_line(8, "sub type", "5 - User Defined Door Override Timezone");
                    if (deletionPacket)
                    {
                        retVal += log_0xA2_delete_options(idx + 2, plainText, "Delete all records", "door");
                    }
                    break;
                case 6:
                    retVal += format_line(8, "sub type", "6 - Alarm Control");
                    if (deletionPacket)
                    {
                        retVal += log_0xA2_delete_options(idx + 2, plainText, "Delete for all doors", "door");
                    }
                    break;
                case 7:
                    retVal += format_line(8, "sub type", "7 - Alarm Control Levels – DEPRECATED");
                    break;
                case 8:
                    retVal += format_line(8, "sub type", "8 - Default Door");
                    break;
                case 9:
                    retVal += format_line(8, "sub type", "9 - User Defined Low Security Timezone");
                    if (deletionPacket)
                    {
                        retVal += log_0xA2_delete_options(idx + 2, plainText, "Delete all records", "door");
                    }
                    break;
                default:
                    retVal += format_line(8, "sub type", $"{sub_type} - not defined in protocol document");
                    break;
            }

            if (!deletionPacket)
            {
                retVal += format_line(8, "door #", $"{GetLogByte(plainText, ref idx, 1)}");
                if (sub_type == 1)
                {
                    retVal += format_line(8, "type", $"{(GetLogByte(plainText, ref idx, 2) == 0 ? "door" : "lift")}");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Lift control level body. The caller passes an index one lower than its own, so offset 2
        /// here is the level number. After it come a 30-character name, 15 floor-mask bytes for
        /// floors 1–120, and 6-byte schedules from offset 49. For example, len 61 gives schedules
        /// at 49 and 55.
        /// </summary>
        private string log_lift_ctrl_level_packet(byte[] plainText, int idx, byte len)
        {
            var retVal = format_line(8, "level #", $"{GetLogByte(plainText, ref idx, 2)}");
            string name = string.Empty;
            if (len > 3)
            {
                for (int i = 3; i < 33; i++)
                {
                    name += (char)GetLogByte(plainText, ref idx, i);
                }
                retVal += format_line(8, "name", name);
                retVal += format_line(8, "floors 1-8", $"{GetLogByte(plainText, ref idx, 33)}");
                retVal += format_line(8, "floors 9-16", $"{GetLogByte(plainText, ref idx, 34)}");
                retVal += format_line(8, "floors 17-24", $"{GetLogByte(plainText, ref idx, 35)}");
                retVal += format_line(8, "floors 25-32", $"{GetLogByte(plainText, ref idx, 36)}");
                retVal += format_line(8, "floors 33-40", $"{GetLogByte(plainText, ref idx, 37)}");
                retVal += format_line(8, "floors 41-48", $"{GetLogByte(plainText, ref idx, 38)}");
                retVal += format_line(8, "floors 49-56", $"{GetLogByte(plainText, ref idx, 39)}");
                retVal += format_line(8, "floors 57-64", $"{GetLogByte(plainText, ref idx, 40)}");
                retVal += format_line(8, "floors 65-72", $"{GetLogByte(plainText, ref idx, 41)}");
                retVal += format_line(8, "floors 73-80", $"{GetLogByte(plainText, ref idx, 42)}");
                retVal += format_line(8, "floors 81-88", $"{GetLogByte(plainText, ref idx, 43)}");
                retVal += format_line(8, "floors 89-96", $"{GetLogByte(plainText, ref idx, 44)}");
                retVal += format_line(8, "floors 97-104", $"{GetLogByte(plainText, ref idx, 45)}");
                retVal += format_line(8, "floors 105-112", $"{GetLogByte(plainText, ref idx, 46)}");
                retVal += format_line(8, "floors 113-120", $"{GetLogByte(plainText, ref idx, 47)}");
                for (int i = 49; i < len; i += 6)
                {
                    // Each schedule is start hour:minute, end hour:minute, a days byte and a
                    // holidays byte.
                    retVal += format_line(8, "start", $"{GetLogByte(plainText, ref idx, i)}:{GetLogByte(plainText, ref idx, i + 1)}");
                    retVal += format_line(8, "end", $"{GetLogByte(plainText, ref idx, i + 2)}:{GetLogByte(plainText, ref idx, i + 3)}");
                    retVal += format_line(8, "days", $"{GetLogByte(plainText, ref idx, i + 4)}");
                    retVal += format_line(8, "holidays", $"{GetLogByte(plainText, ref idx, i + 5)}");
                }
            }
            else
            {
                name = "Delete packet";
            }
            return retVal;
        }
        /// <summary>
        /// Access controller options decoder. Sub-types 4 (direct-mode time zones) and 17 (lift
        /// control levels) expand their delete/download option forms when the payload is at most
        /// four bytes; longer lift-level payloads are decoded in full. Other sub-types show only
        /// their label.
        /// </summary>
        private string log_0xA3(byte msgType, byte[] plainText, int idx, byte len)
        {
            var retVal = format_line(4, "message type", "0xA3 V10 Access Controller Options");
            byte sub_type = GetLogByte(plainText, ref idx, 0);
            switch (sub_type)
            {
                case 1:
                    retVal += format_line(8, "sub type", $"1 - Controller options – NAC ONLY"); break;
                case 2:
                    retVal += format_line(8, "sub type", $"2 - Challenger Input mapping"); break;
                case 3:
                    retVal += format_line(8, "sub type", $"3 - Challenger Output mapping"); break;
                case 4:
                    retVal += format_line(8, "sub type", $"4 - Direct mode timezones");
                    if (len <= 4)
                    {
                        retVal += format_line(8, "level #", $"{GetLogByte(plainText, ref idx, 1)} - Always 0 for delete");
                        switch (GetLogByte(plainText, ref idx, 2))
                        {
                            case 0x00:
                                retVal += format_line(8, "options", "0 – Delete all records"); break;
                            case 0x01:
                                retVal += format_line(8, "options", "1 – Start download (No Delete)"); break;
                            case 0x02:
                                retVal += format_line(8, "options", "2 – End download"); break;
                            case 0x03:
                                retVal += format_line(8, "options", "3 – Delete individual");
                                retVal += format_line(8, "tz #", $"{GetLogByte(plainText, ref idx, 3)}");
                                break;
                            default:
                                retVal += format_line(8, "options", $"{GetLogByte(plainText, ref idx, 2)} - not defined in protocol document"); break;
                        }
                    }
                    break;
                case 5:
                    retVal += format_line(8, "sub type", $"5 - Direct mode users"); break;
                case 6:
                    retVal += format_line(8, "sub type", $"6 - Direct mode Door group"); break;
                case 7:
                    retVal += format_line(8, "sub type", $"7 - Direct mode floor group"); break;
                case 9:
                    retVal += format_line(8, "sub type", $"9 - Direct mode holidays"); break;
                case 10:
                    retVal += format_line(8, "sub type", $"10 - Scheduled action"); break;
                case 11:
                    retVal += format_line(8, "sub type", $"11 - Assigned DGPs"); break;
                case 12:
                    retVal += format_line(8, "sub type", $"12 - Assigned RAS"); break;
                case 13:
                    retVal += format_line(8, "sub type", $"13 - Network access controller mode"); break;
                case 14:
                    retVal += format_line(8, "sub type", $"14 - Region configuration"); break;
                case 15:
                    retVal += format_line(8, "sub type", $"15 - Controller alarm control level"); break;
                case 16:
                    retVal += format_line(8, "sub type", $"16 - Controller Advanced options"); break;
                case 17:
                    retVal += format_line(8, "sub type", $"17 - Lift Control Levels");
                    if (len <= 4)
                    {
                        retVal += format_line(8, "level #", $"{GetLogByte(plainText, ref idx, 1)} - Always 0");
                        switch (GetLogByte(plainText, ref idx, 2))
                        {
                            case 0x00:
                                retVal += format_line(8, "options", "0 – Delete all records"); break;
                            case 0x01:
                                retVal += format_line(8, "options", "1 – Start download (No Delete)"); break;
                            case 0x02:
                                retVal += format_line(8, "options", "2 – End download"); break;
                            case 0x03:
                                retVal += format_line(8, "options", "3 – Delete individual");
                                retVal += format_line(8, "level #", $"{GetLogByte(plainText, ref idx, 3)}");
                                break;
                            default:
                                retVal += format_line(8, "options", $"{GetLogByte(plainText, ref idx, 2)} - not defined in protocol document"); break;
                        }
                    }
                    else
                    {
                        // idx - 1 lines the helper's offsets up with this record's layout, where
                        // the level number follows the sub-type byte.
                        retVal += log_lift_ctrl_level_packet(plainText, idx - 1, len);
                    }
                    break;
                case 18:
                    retVal += format_line(8, "sub type", $"18 - Secure data for readers"); break;
                case 19:
                    retVal += format_line(8, "sub type", $"19 - Bus Configuration - DISCOVERY ONLY"); break;
                case 20:
                    retVal += format_line(8, "sub type", $"20 - Assigned Peripherals - DISCOVERY ONLY"); break;
                default:
                    retVal += format_line(8, "sub type", $"{sub_type} - not defined in protocol document"); break;
            }
            return retVal;
        }

        /// <summary>
        /// Lift options decoder; it only labels the sub-type byte.
        /// </summary>
        private string log_0xA4(byte msgType, byte[] plainText, int idx)
        {
            var retVal = format_line(4, "message type", "0xA4 V10 Lift Options");
            byte sub_type = GetLogByte(plainText, ref idx, 0);
            switch (sub_type)
            {
                case 1:
                    retVal += format_line(8, "sub type", $"1 - GENERAL LIFT OPTIONS"); break;
                case 2:
                    retVal += format_line(8, "sub type", $"2 - FLOOR OUTPUT (RELAY) MAPPING"); break;
                case 3:
                    retVal += format_line(8, "sub type", $"3 - FLOOR INPUT MAPPING"); break;
                case 4:
                    retVal += format_line(8, "sub type", $"4 - HIGH LEVEL LIFT OPTIONS"); break;
                case 5:
                    retVal += format_line(8, "sub type", $"5 - USER DEFINED LIFT OVERRIDE"); break;
                case 6:
                    retVal += format_line(8, "sub type", $"6 - USER DEFINED LIFT SECURITY KEY OVERRIDE"); break;
                default:
                    retVal += format_line(8, "sub type", $"{sub_type} - not defined in protocol document"); break;
            }
            return retVal;
        }

        /// <summary>
        /// Door and lift record decoder; it only labels the sub-type byte.
        /// </summary>
        private string log_0xA8(byte msgType, byte[] plainText, int idx)
        {
            var retVal = format_line(4, "message type", "0xA8 Standard door and lift records");
            byte sub_type = GetLogByte(plainText, ref idx, 0);
            switch (sub_type)
            {
                case 1:
                    retVal += format_line(8, "sub type", $"1 - LIFT CONFIGURATION RECORD"); break;
                case 2:
                    retVal += format_line(8, "sub type", $"2 - DOOR CONFIGURATION RECORD"); break;
                default:
                    retVal += format_line(8, "sub type", $"{sub_type} - not defined in protocol document"); break;
            }
            return retVal;
        }

        /// <summary>
        /// Chooses the payload decoder by message type. idx points at the first payload byte, after
        /// the type and length bytes, and len is that length byte. Types without a decoder add
        /// nothing to the dump.
        /// </summary>
        private string log_payload(byte msgType, byte[] plainText, int idx, byte len)
        {
            string retVal;
            switch (msgType)
            {
                case 0x01:
                    retVal = log_0x01(msgType, plainText, idx);
                    break;
                case 0x07:
                    retVal = log_0x07(msgType, plainText, idx, len);
                    break;
                case 0x18:
                    retVal = log_0x18(msgType, plainText, idx);
                    break;
                case 0x19:
                    retVal = log_0x19(msgType, plainText, idx);
                    break;
                case 0x23:
                    retVal = log_0x23(msgType, plainText, idx);
                    break;
                case 0x25:
                    retVal = log_0x25(msgType, plainText, idx);
                    break;
                case 0x30: //DCh0 input record
                    retVal = log_0x30(msgType, plainText, idx, len);
                    break;
                case 0x33: //dgp
                    retVal = log_0x33(msgType, plainText, idx, len);
                    break;
                case 0x37: //comms record
                    retVal = log_0x37(msgType, plainText, idx, len);
                    break;
                case 0x38: //ultrasync settings record
                    retVal = log_0x38(msgType, plainText, idx);
                    break;
                case 0x40:
                    retVal = log_0x40(msgType, plainText, idx);
                    break;
                case 0x4C: //dc macro logic record
                    retVal = log_0x4C(msgType, plainText, idx);
                    break;
                case 0x64:
                    retVal = log_0x64(msgType, plainText, idx);
                    break;
                case 0x76: //dcch0 door event flag record
                    retVal = log_0x76(msgType, plainText, idx);
                    break;
                case 0x98://entity name record
                    retVal = log_0x98(msgType, plainText, idx, len);
                    break;
                case 0x1D: //user
                    retVal = log_0x1D(msgType, plainText, idx, len);
                    break;
                case 0xA2: //extended door record
                    retVal = log_0xA2(msgType, plainText, idx, len);
                    break;
                case 0xA3: //c10 door controller record
                    retVal = log_0xA3(msgType, plainText, idx, len);
                    break;
                case 0xA4: //c10 lift controller record
                    retVal = log_0xA4(msgType, plainText, idx);
                    break;
                case 0xA8: //NAC RAS extended record
                    retVal = log_0xA8(msgType, plainText, idx);
                    break;
                default:
                    retVal = new string("");
                    break;
            }
            return retVal;
        }

        private void LogPacketDetailed(byte[] plainText, bool headerOnly)
        {
            string str;
            //Log the packet in plaintext
            if (((plainText[1] >> 5) & 0x01) == 0x01)
            {
                // Bit 5 of byte 1 marks a command to the controller. Its low three bits (ppp) give
                // the poll or command kind.
                string response_type;
                switch ((plainText[1] & 0x07))
                {
                    case 0x00: response_type = "Command"; break;
                    case 0x01: response_type = "Poll Access Buffer"; break;
                    case 0x02: response_type = "Poll Alarm Buffer"; break;
                    case 0x03: response_type = "Poll all Buffers"; break;
                    case 0x04: response_type = "Poll Null"; break;
                    case 0x05: response_type = "Heart beat request"; break;
                    default: response_type = (plainText[1] & 0x0F).ToString() + " undefined"; break;
                }

                str = string.Format("COMMAND {0} bytes", TecomProtocol.GetDataInHex(plainText));
                if (headerOnly) str += " !!! header only";
                str += format_line(4, "d (direction bit)", $"{"Poll/Command to Challenger"}");
                str += format_line(4, "k (ack COS bit)", $"{((((plainText[1] >> 4) & 0x01) != 0) ? "Ack" : "No Ack")}");
                // The three ppp bits are printed from most to least significant, followed by their
                // label.
                str += format_line(4, "ppp", $"{(((plainText[1] & 0x04) == 0x04) ? "1" : "0")}{(((plainText[1] & 0x02) == 0x02) ? "1" : "0")}{(((plainText[1] & 0x01) == 0x01) ? "1" : "0")} {response_type}");
                str += format_line(4, "message #", $"0x{plainText[4]:X2}");
                int i = 5;
                byte unit_type = plainText[i];
                // Each unit shell header (0x7E) is three bytes and is skipped, so i ends on the
                // next header or the message type.
                while (unit_type == 0x7E)
                {
                    i += 3;
                    unit_type = plainText[i];
                    str += format_line(4, "", "Unit shell header (0x7E)");
                }

                // A unit identifier header is also three bytes. Its last byte, read at i - 1 after
                // the skip, is the unit index.
                if (unit_type == 0x7C)
                {
                    i += 3;
                    unit_type = plainText[i];
                    str += format_line(4, "", "Unit identifier header (0x7C)");
                    byte unit_idx = plainText[i - 1];
                    // Unit index ranges map to device numbers; for example, 17 is RAS 67, 130 is
                    // DGP 3, 145 is DGP 18 and 241 is expander slot 2.
                    if (unit_idx <= 15)
                        str += format_line(4, "unit #", $"0x{unit_idx:X2} RAS {unit_idx + 1}");
                    else if (unit_idx >= 16 && unit_idx <= 31)
                        str += format_line(4, "unit #", $"0x{unit_idx:X2} RAS {65 + unit_idx + 1 - 16}");
                    else if (unit_idx >= 128 && unit_idx <= 142)
                        str += format_line(4, "unit #", $"0x{unit_idx:X2} DGP {unit_idx + 1 - 128}");
                    else if (unit_idx >= 144 && unit_idx <= 159)
                        str += format_line(4, "unit #", $"0x{unit_idx:X2} DGP {17 + unit_idx + 1 - 144}");
                    else if (unit_idx >= 240 && unit_idx <= 242)
                        str += format_line(4, "unit #", $"0x{unit_idx:X2} Expander slot {unit_idx + 1 - 240} (Challenger10)");
                    else if (unit_idx >= 224 && unit_idx <= 239)
                        str += format_line(4, "unit #", $"0x{unit_idx:X2} Reserved (Used internally by the Door Controller)");
                    else
                        str += format_line(4, "unit #", $"0x{unit_idx:X2} not defined in protocol document");
                }

                // Byte i is the message type and byte i+1 is its payload length.
                var len = plainText[i + 1];

                // A repeat data header (0x7D) wraps several records of one type. The inner type is
                // read at the new i and each record's size at i+1. The number of records printed
                // is (len - 2) / header_len; for example, len 14 with 6-byte records gives 2.
                if (unit_type == 0x7D)
                {
                    unit_type = plainText[i = i + 2];
                    str += format_line(4, "", "Repeat Data Header (0x7D)");
                    var header_len = plainText[i + 1];
                    for (int j = 0; j < (len - 2) / header_len; j++)
                    {
                        str += log_payload(unit_type, plainText, i + 2, len);
                        i += header_len;
                    }
                }
                else
                    str += log_payload(unit_type, plainText, i + 2, len);
            }
            else //Response packet
            {
                // Responses use the low four bits of byte 1 as the reply code; these are the same
                // codes tested in ProcessPppResponse and OpenConnectionTask.
                string resp_type;
                switch (plainText[1] & 0x0F)
                {
                    case 0x00: resp_type = "Command (data sent by panel) "; break;
                    case 0x01: resp_type = "Ack (no data sent by panel)"; break;
                    case 0x02: resp_type = "Buffer Full "; break;
                    case 0x03: resp_type = "Command Failed"; break;
                    case 0x05: resp_type = "No Data (only used by polled protocol)"; break;
                    case 0x06: resp_type = "Offline"; break;
                    case 0x07: resp_type = "Command Not Supported"; break;
                    case 0x08: resp_type = "Not Acknowledge (NACK)"; break;
                    case 0x09: resp_type = "Connection Not Open"; break;
                    default: resp_type = (plainText[1] & 0x0F).ToString() + " undefined"; break;
                }
                str = string.Format("RESPONSE {0} bytes", TecomProtocol.GetDataInHex(plainText));
                if (headerOnly) str += " !!! header only";
                str += format_line(4, "d (direction bit)", $"{"Response from Challenger"}");
                str += format_line(4, "rrrr", $"{(((plainText[1] & 0x08) == 0x08) ? "1" : "0")}{(((plainText[1] & 0x04) == 0x04) ? "1" : "0")}{(((plainText[1] & 0x02) == 0x02) ? "1" : "0")}{(((plainText[1] & 0x01) == 0x01) ? "1" : "0")} {resp_type}");
                str += format_line(4, "message #", $"0x{plainText[4]:X2}");

                // Only Command responses carrying an enrolment record (0x92) are expanded. Any
                // index error from a short packet is caught and ignored, and the text built so far
                // is still logged.
                if ((plainText[1] & 0x0F) == 0x00)
                {
                    try
                    {
                        int offset = 5;
                        var sub_type = plainText[offset];
                        if (sub_type == 0x92)
                        {
                            str += format_line(4, "sub type", $"0x{sub_type:X2} {"Enrolment record"}");
                            offset = 6;
                            var sub_type_len = plainText[offset];
                            if (sub_type_len > 1)
                            {
                                str += format_line(4, "path index", $"{plainText[offset + 1]}");
                                // Two-byte fields in the enrolment dump are little-endian, low
                                // byte first.
                                str += format_line(4, "heart beat", $"{plainText[offset + 2] + (plainText[offset + 3] << 8)}");
                                str += format_line(4, "node type", $"{plainText[offset + 8]}");
                                string version = new string("");
                                for (int i = 9; i < 21; i++)
                                {
                                    version += (char)plainText[offset + i];
                                }
                                str += format_line(4, "version", $"{version}");
                                str += format_line(4, "wait time", $"{plainText[offset + 31]}");
                                // The serial is length-prefixed, so every field after it is
                                // addressed relative to serial_len.
                                var serial_len = plainText[offset + 32];
                                string serial = new string("");
                                for (int i = 33; i < (33 + serial_len); i++)
                                {
                                    serial += (char)plainText[offset + i];
                                }
                                str += format_line(4, "serial", $"{serial}");
                                str += format_line(4, "system tz", $"{plainText[offset + serial_len + 33]}");
                                str += format_line(4, "event ack timeout", $"{plainText[offset + serial_len + 34] + (plainText[offset + serial_len + 35] << 8)}");
                                str += format_line(4, "format", $"{plainText[offset + serial_len + 36]}");
                                str += format_line(4, "path format", $"{plainText[offset + serial_len + 37]}");
                                str += format_line(4, "tz", $"{plainText[offset + serial_len + 38] + (plainText[offset + serial_len + 39] << 8)}");
                                // The UltraSync serial and the major and minor version bytes are
                                // present only when the record is longer than the fixed part after
                                // the first serial.
                                if (sub_type_len > (serial_len + 40))
                                {
                                    var ultrasync_serial_len = plainText[offset + serial_len + 40];
                                    serial = new string("");
                                    for (int i = (serial_len + 41); i < (serial_len + 41 + ultrasync_serial_len); i++)
                                    {
                                        serial += (char)plainText[offset + i];
                                    }
                                    str += format_line(4, "ultrasync serial", $"{serial}");
                                    str += format_line(4, "major", $"{plainText[offset + serial_len + 41 + ultrasync_serial_len]}");
                                    str += format_line(4, "minor", $"{plainText[offset + serial_len + 42 + ultrasync_serial_len]}");
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            _logger.LogDebug(str);
        }

        /// <summary>
        /// Dumps one plaintext packet at debug level. The configuration flag is read and parsed on
        /// every call, and a missing or unparsable value gives the plain hex form.
        /// </summary>
        private void LogPacket(byte[] plainText, bool headerOnly = false)
        {
            bool detailedPacketLogging;
            if (bool.TryParse(_appConfiguration["ServiceSettings:DetailedPacketLogging"], out detailedPacketLogging) && detailedPacketLogging)
            {
                LogPacketDetailed(plainText, headerOnly);
            }
            else
            {
                _logger.LogDebug("plainText {0} bytes", TecomProtocol.GetDataInHex(plainText));
            }
        }
        #endregion Log Packet

        /// <summary>
        /// Replaces encrypted frames at the front of _buffer with their plaintext. Each frame is a
        /// 16-byte IV, a two-byte big-endian plaintext length and the ciphertext padded to a
        /// multiple of 16. Decrypted payloads are joined and written back to the start of _buffer,
        /// with _byteRead set to their total length. If nothing decrypts, the buffer is left as it
        /// was.
        /// </summary>
        private void DecryptPayloadBuffer()
        {
            // Takes the key lock so a key change cannot happen while frames are decrypted.
            _updatingEncryptionKey.Wait();
            var key = _encryptionKey;
            bool buffChecked = false;
            List<byte[]> newFrags = new List<byte[]>();
            byte[] dupOldBuffer = new byte[_byteRead];
            Array.Copy(_buffer, dupOldBuffer, _byteRead);
            do
            {
                // Decrypts only when a key is set and more than the 18 header bytes are buffered;
                // otherwise the buffer is treated as plaintext.
                if (key != null && key.Length != 0 && _byteRead > 18)
                {
                    byte[] tmpIv = new byte[16];
                    Array.Copy(_buffer, tmpIv, 16);
                    // For example, header bytes 0x00 0x25 give payloadLen 37, padding 1 and a
                    // frame of (2+1)*16+18 = 66 bytes.
                    int payloadLen = _buffer[16] << 8;
                    payloadLen += _buffer[17];
                    int padding = payloadLen % 16 > 0 ? 1 : 0;
                    var wholePacketLen = (((payloadLen / 16) + padding) * 16) + 18;
                    if (wholePacketLen > _buffer.Length)
                    {
                        // declared length can never fit in the receive buffer, drop buffered data
                        _logger.LogError("DecryptPayloadBuffer invalid packet length {0}", payloadLen);
                        _byteRead = 0;
                        buffChecked = true;
                    }
                    else if (_byteRead >= wholePacketLen)
                    {
                        // A complete frame is present. The ciphertext begins after the IV and
                        // length bytes.
                        byte[] tmpPayload = new byte[wholePacketLen];
                        Array.Copy(_buffer, 18, tmpPayload, 0, Math.Min(tmpPayload.Length, _buffer.Length - 18));
                        var decryptResult = CryptoHelper.DecryptAraryByte(tmpPayload, key, tmpIv);
                        LogPacket(decryptResult);
                        // A valid plaintext starts with 0x5E. On the first failure the loop
                        // retries the same frame with _oldEncryptionKey. If that also fails,
                        // buffChecked becomes true and the loop stops. If the old key is null, the
                        // next pass stops at the key check.
                        if (TcUtility.GetByte(decryptResult, 0, 0) != 0x5E && !buffChecked)
                        {
                            buffChecked = (key == _oldEncryptionKey);
                            key = _oldEncryptionKey;
                        }
                        else
                        {
                            // Keeps only the declared payload length and drops the padding.
                            byte[] tmpBuff = new byte[payloadLen];

                            Array.Copy(decryptResult, 0, tmpBuff, 0, payloadLen);
                            newFrags.Add(tmpBuff);
                            //Update it to _buffer

                            if (_byteRead > wholePacketLen)
                            {
                                // Further frames follow, so this one is removed from the buffer
                                // and the loop decrypts the next with the key that just worked.
                                _logger.LogWarning("DecryptPayloadBuffer multiple packets");
                                _byteRead -= wholePacketLen;
                                Array.Copy(_buffer, wholePacketLen, _buffer, 0, _byteRead);
                            }
                            else
                            {
                                buffChecked = true;
                            }
                        }
                    }
                    else // incomplete packet
                    {
                        // A partial frame stays undecrypted in the buffer.
                        _logger.LogError("DecryptPayloadBuffer incomplete packet");
                        buffChecked = true;
                    }
                }
                else
                {
                    buffChecked = true;
                }
            } while (!buffChecked);

            // Wrote fragments of packets to _frame                 
            if (newFrags.Count > 0)
            {
                // Concatenates the plaintext of every decrypted frame in arrival order.
                var newFrame = newFrags.SelectMany(byteArr => byteArr).ToArray();
                Array.Copy(newFrame, 0, _buffer, 0, newFrame.Length);
                _byteRead = newFrame.Length;
            }
            _updatingEncryptionKey.Release();
        }

        #region Socket Methods
        /// <summary>
        /// Logs and writes one framed packet. It encrypts under the write lock, writes while
        /// holding the key lock, and then checks whether the packet just sent set a new key. Any
        /// failure terminates comms. Both locks are released in finally if they are held.
        /// </summary>
        private async Task SendSocketDataAsync(byte[] data, bool printContent = true)
        {
            if (printContent)
            {
                _logger.LogDebug("==>> ({ControllerId}) {data}", ControllerId, TecomProtocol.GetDataInHex(data));
                LogPacket(data);
            }
            else
            {
                // When content logging is not allowed, only the first seven bytes are logged and
                // the dump is marked as header only.
                byte[] dupData = new byte[7];
                Array.Copy(data, dupData, dupData.Length);
                _logger.LogDebug("==>> ({ControllerId}) {data}", ControllerId, TecomProtocol.GetDataInHex(dupData));
                LogPacket(dupData, true);
            }
            try
            {
                // Throws OperationCanceledException once the session token is cancelled; that is
                // caught below and ends in TerminateComms.
                _semaphoreWriteSync.Wait(_tokenSource.Token);

                if (!_tokenSource.IsCancellationRequested)
                {
                    // The frame is encrypted with the key in force before this packet, so a packet
                    // that carries a new key is itself sent under the old one.
                    var encryptedData = EncryptPayload(data);
                    _updatingEncryptionKey.Wait();
                    await _nwStream?.WriteAsync(encryptedData, 0, encryptedData.Length);

                    // The key switch happens after the write and while the key lock is still held,
                    // so decryption of later frames sees the new key.
                    await CheckAndUpdateEncryptionKeyAsync(data);
                }
                _logger.LogInformation("Waiting for response from {controller}", ControllerId);
            }
            catch (System.Exception e)
            {
                _logger.LogWarning("Failed to write to the current stream. " + e.Message);
                await TerminateComms();
            }
            finally
            {
                _logger.LogDebug($"Write to socket complete {ControllerId}");
                // The locks are released only when held, because a failure can happen before
                // either Wait has run.
                if (_semaphoreWriteSync.CurrentCount == 0)
                {
                    _semaphoreWriteSync.Release();
                }
                if (_updatingEncryptionKey.CurrentCount == 0)
                {
                    _updatingEncryptionKey.Release();
                }
            }
        }

        /// <summary>
        /// Looks for a comms path setup record (type 0x40, sub-type 3) for this connection's path
        /// in an outgoing packet. If found, it adopts the 32-character key at byte 9 as the current
        /// key and saves it with the enrolment data.
        /// </summary>
        private async Task CheckAndUpdateEncryptionKeyAsync(byte[] data)
        {
            var packet = TecomProtocol.ExtractPacket(data, data.Length, out int _);
            // More than nine bytes are needed so the type, sub-type and path bytes at indexes 5, 7
            // and 8 exist.
            if (packet != null && packet.Count > 9)
            {
                var newPacket = packet.ToArray();
                var responseType = TcUtility.GetByte(newPacket, 5, 0);
                var subType = TcUtility.GetByte(newPacket, 7, 0);
                var pathNumber = TcUtility.GetByte(newPacket, 8, 0);
                if (responseType == 0x40)
                {
                    if (subType == 3)
                    {
                        if (pathNumber == _pathNumber)
                        {
                            var encryptionKey = TcUtility.GetName(newPacket, 9, 32);
                            UpdateEncrytionKey(encryptionKey);
                            await DataServiceClient.UpdatePanelEnrollDataAsync(ControllerId, encryptionKey, _nodeType, _userCapacity, _versionNumber);
                            _logger.LogDebug($"Updated encryption key for {ControllerId}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the options word at byte 7 of a communication record reply (type 0x37). When its
        /// low 20 bits equal the expected pattern, bit 24 sets the UltraSync flag and the time-sync
        /// switch is recomputed. It does nothing when time sync is already disabled by the
        /// configuration.
        /// </summary>
        private void CheckForUltraSyncOptionsResponse(byte[] data)
        {
            if (!_disabledTimeSynceSetting)
            {
                var packet = TecomProtocol.ExtractPacket(data, data.Length, out int _);
                if (packet != null && packet.Count > 11)
                {
                    var newPacket = packet.ToArray();
                    var responseType = TcUtility.GetByte(newPacket, 5, 0);
                    if (responseType == 0x37)
                    {
                        var options = TcUtility.GetUInt32(newPacket, 7);
                        if ((options & 0xFFFFF) == 0x20645)
                        {
                            // HMC timesync & ultrasync
                            _ultraSyncEnbled = (options & 0x01000000) != 0;
                            UpdateTimeSyncSetting();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the ack timeout learned during enrolment, or 5000 ms before that.
        /// </summary>
        public Task<byte[]> SendPacketAsync(byte[] data)
        {
            return SendPacketAsync(data, _ackTimeout);
        }

        /// <summary>
        /// Sends one request and waits for its reply. Callers are serialized. The packet is built
        /// from a header with the current message number, the data, and a little-endian CRC. Null
        /// data sends a null-header ping. It returns a copy of the reply, or null on timeout,
        /// cancellation or a closed stream; a timeout also raises a not-connected event and
        /// restarts the connection.
        /// </summary>
        public async Task<byte[]> SendPacketAsync(byte[] data, int ackTimeout)
        {
            byte[] response = null;
            if (_nwStream != null && _nwStream.CanWrite)
            {
                try
                {
                    // Throws OperationCanceledException when the session token is cancelled; that
                    // is caught below and null is returned.
                    _semaphorePacketSync.Wait(_tokenSource.Token);

                    if (!_tokenSource.IsCancellationRequested)
                    {
                        // discard any stale response signal
                        while (_manualResetEvent.CurrentCount > 0)
                        {
                            // Drains a signal left by a reply that arrived after an earlier caller
                            // gave up, so the wait below matches only the reply to this request.
                            _manualResetEvent.Wait();
                        }
                        if (data != null)
                        {
                            var packet = new List<byte>();

                            TecomProtocol.BuildHeader(packet, TecomProtocol.ProtocolHeaderType.Encrypted, _accountCode, _sentMsgNum);

                            for (int idx = 0; idx < data.Length; idx++)
                            {
                                packet.Add(data[idx]);
                            }
                            // The CRC covers the header and data and is appended low byte first,
                            // before the sync follower.
                            ushort checkSum = TecomProtocol.ComputeCRC(packet.ToArray());
                            packet.Add((byte)(checkSum & 0xFF));
                            packet.Add((byte)((checkSum >> 8) & 0XFF));

                            bool logPacketContent = TecomProtocol.LogPacketContentAllowed(packet);

                            TecomProtocol.AddSyncFollower(packet);
                            await SendSocketDataAsync(packet.ToArray(), logPacketContent);
                        }
                        else
                        {
                            // Without data, the null-header packet carries the current
                            // _sentMsgNum, so the panel's reply to it is matched like any other.
                            await SendNullAcknowledge(_sentMsgNum, TecomProtocol.ProtocolHeaderType.NullHeader);
                        }

                        // The reply is copied so that a later reply overwriting _repliedMessage
                        // cannot change what the caller gets.
                        if (await _manualResetEvent.WaitAsync(ackTimeout))
                        {
                            response = new byte[_repliedMessage.Length];
                            Array.Copy(_repliedMessage, response, _repliedMessage.Length);
                        }
                        else
                        {
                            _logger.LogWarning($"Command timed out sentMsgNum = {_sentMsgNum} for {ControllerId}");
                            await RaisePanelStatusChangedEvent(EventCode.EvPanelNotConnected, "Command timed out");
                            // RestartConnection cancels the token, so the finally block below
                            // keeps the packet lock instead of releasing it.
                            await RestartConnection();
                        }
                    }
                }
                catch (OperationCanceledException oc)
                {
                    _logger.LogWarning("Connection has terminated externally " + oc.Message);
                }
                finally
                {
                    try
                    {
                        // After cancellation the lock is not released. Any later call on this
                        // token source fails at Wait anyway.
                        if ((_semaphorePacketSync.CurrentCount == 0) && !_tokenSource.IsCancellationRequested)
                        {
                            _semaphorePacketSync.Release();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning("_semaphorePacketSync.Release() failted " + e.Message);
                    }
                }
            }
            else
            {
                // A null or unwritable stream is closed and cleared, and null is returned without
                // sending.
                Disconnect();
            }
            return response;
        }

        /// <summary>
        /// Restarts once per restart cycle: the Restarting state makes repeated calls do nothing
        /// until the state changes again. It tears down the session, closes the stream, then calls
        /// Start; both Disconnect and Start are virtual.
        /// </summary>
        private async Task RestartConnection()
        {
            if (_commsState != PanelCommsState.Restarting)
            {
                _logger.LogInformation("Restarting connection");
                await TerminateComms();
                Disconnect();
                SetCommsState(PanelCommsState.Restarting);
                Start();
            }
        }
        /// <summary>
        /// Closes and clears the stream; a second call does nothing.
        /// </summary>
        protected virtual void Disconnect()
        {
            if (_nwStream != null)
            {
                _logger.LogInformation("Closing network stream");
                _nwStream?.Close();
                _nwStream = null;
            }
        }
        /// <summary>
        /// Stopped is final through this method; later calls leave it in place.
        /// </summary>
        protected virtual void SetCommsState(PanelCommsState panelCommsState)
        {
            if (_commsState != PanelCommsState.Stopped)
                _commsState = panelCommsState;
        }
        /// <summary>
        /// Closes the stream first, then sets the state to Stopped so no later handshake or restart
        /// changes it.
        /// </summary>
        public virtual void StopConnection()
        {
            Disconnect();
            SetCommsState(PanelCommsState.Stopped);
        }
        /// <summary>
        /// Cancels the session token, stops the heartbeat timer, sets the state to NotConnected and
        /// raises CommsDisconnected. It does not close the stream. It runs synchronously and
        /// returns a completed task.
        /// </summary>
        private Task TerminateComms()
        {
            _logger.LogInformation($"TerminateComms for controller {ControllerId}");
            _tokenSource?.Cancel();

            _idleTimer?.Dispose();
            _idleTimer = null;
            SetCommsState(PanelCommsState.NotConnected);

            CommsDisconnected?.Invoke(this, new CommsDisconnectedEventArgs(ControllerId));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Publishes a status-change event for the panel device with the given code and optional
        /// reason text, using the StatusChanged priority.
        /// </summary>
        protected async Task RaisePanelStatusChangedEvent(EventCode eventCode, string reason = null)
        {
            var info = new EventCosInfo()
            {
                DeviceUid = UidHelper.BuildDeviceUid(DeviceType.ServicePanel, 0, ControllerId),
                EventCode = eventCode,
                ControllerId = ControllerId,
                EventInfoData = new EventInfoData()
            };
            info.EventInfoData.OtherInfo = reason;

            await EventServiceClient.RaiseEventAsync(info, (byte)RawEventPriority.StatusChanged, WorkerId);
        }

        /// <summary>
        /// True only in the Connected state.
        /// </summary>
        public bool IsOnline()
        {
            return (_commsState == PanelCommsState.Connected);
        }

        #endregion

        /// <summary>
        /// Restarts reading on whatever stream is currently held; when it is null, StartConnection
        /// does nothing.
        /// </summary>
        public virtual void Start()
        {
            StartConnection(_nwStream);
        }

        /// <summary>
        /// An empty key clears the current key and keeps it as the previous one. A non-empty key is
        /// encoded as UTF-8 and copied into a zero-filled 32-byte array, becoming the current key
        /// while the previous current key becomes the old key.
        /// </summary>
        private void UpdateEncrytionKey(string encryptionKey)
        {
            if (string.IsNullOrEmpty(encryptionKey) && (_encryptionKey != null))
            {
                _oldEncryptionKey = _encryptionKey;
                _encryptionKey = null;
            }
            else if (!string.IsNullOrEmpty(encryptionKey))
            {
                byte[] packetData = System.Text.Encoding.UTF8.GetBytes(encryptionKey);
                byte[] stdEncrytionKey = new byte[32];

                // Longer keys are cut to 32 bytes and shorter ones end in zeros; for example, a
                // 10-character ASCII key gives 10 key bytes and 22 zero bytes.
                Array.Copy(packetData, 0, stdEncrytionKey, 0, Math.Min(packetData.Length, stdEncrytionKey.Length));

                // This compares array references, and stdEncrytionKey is a new array, so every
                // non-empty key shifts the current key into _oldEncryptionKey, even when the text
                // is unchanged.
                if (stdEncrytionKey != _encryptionKey)
                {
                    _oldEncryptionKey = _encryptionKey;
                    _encryptionKey = stdEncrytionKey;
                }
            }
        }

        /// <summary>
        /// Applies the stored connection settings, recomputes the time-sync switch and clears the
        /// event service's cache for this panel device.
        /// </summary>
        public async Task SetConnectionInfo(IConnectionInfo connectionInfo)
        {
            UpdateEncrytionKey(connectionInfo.EncryptionKey);
            _timezoneId = connectionInfo.TimezoneId;
            _disableRandomiseKey = connectionInfo.DisableRandomiseKey;
            // A missing DisableAutoTimeSync value counts as time sync enabled.
            _disabledTimeSynceSetting = connectionInfo.DisableAutoTimeSync.HasValue ? connectionInfo.DisableAutoTimeSync.Value : false;
            _securityPassword = connectionInfo.SecurityPassword;
            _timezoneChanged = connectionInfo.ControllerTzChanged;
            _ultraSyncEnbled = connectionInfo.UltraSyncEnabled;
            _locationTimezoneId = connectionInfo.LocationTimezoneId;
            _nodeType = connectionInfo.Model;
            _versionNumber = connectionInfo.VersionNumber;

            UpdateTimeSyncSetting();
            await EventServiceClient.ClearDeviceCacheAsync(UidHelper.BuildDeviceUid(DeviceType.ServicePanel, 0, ControllerId));
        }

        /// <summary>
        /// Time sync is off when UltraSync is enabled or when the setting disables it.
        /// </summary>
        private void UpdateTimeSyncSetting()
        {
            _disabledTimeSynce = _ultraSyncEnbled || _disabledTimeSynceSetting;
        }

        /// <summary>
        /// Snapshot of values learned from enrolment and settings; the key is returned as text, or
        /// null when there is none.
        /// </summary>
        public IConnectionInfo GetConnectionInfo()
        {
            return new ConnectionInfo()
            {
                PathNumber = _pathNumber,
                Model = _nodeType,
                UserCapacity = _userCapacity,
                LocationTimezoneId = _locationTimezoneId,
                EncryptionKey = (_encryptionKey != null) ? System.Text.Encoding.UTF8.GetString(_encryptionKey) : null
            };
        }

        /// <summary>
        /// Panel id given at construction; it is used in log lines, device uids and events.
        /// </summary>
        public int ControllerId { get; }

        /// <summary>
        /// Returns the system time zone id currently used for conversions and COS events.
        /// </summary>
        public string TimezoneId { get => _timezoneId; }
    }
}
