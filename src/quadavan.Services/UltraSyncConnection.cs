/*
 * Opens a panel connection through a remote relay in two stages. A one-shot timer calls
 * EstablishConnection, which posts the serial, passcode, a UTC timestamp and a chained HMAC
 * signature to a web authentication server. An authenticated reply supplies a relay host and web
 * key. ConnectToRelayServer then opens TLS to that host and sends a newline-terminated JSON line.
 * It expects "{}" and then a quoted token, answers "OK", and hands the stream to the base class
 * through StartConnection. Handled failures reschedule the same timer 20 seconds out. Start picks
 * its delay from a back-off table.
 */
using System.Net.Http.Headers;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Extensions.Logging;
using quadavan.Configuration;
using quadavan.ServiceCommon;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCommon.Shared;
using quadavan.Services.Drivers;

namespace quadavan.Services
{
    /// <summary>
    /// Serialized with default JsonSerializer options, so the lowercase property names become the
    /// JSON keys "id", "port" and "webkey" sent to the relay.
    /// </summary>
    class ConnectionJsonMessage
    {
        public string id { get; set; }
        public int port { get; set; }
        public string webkey { get; set; }
    }

    

    class UltraSyncConnection : TcpConnection, ICommsConnection
    {
        /// <summary>
        /// Default base address for the web authentication request. The constructor replaces it
        /// when the panel data supplies a non-empty WebAuthServer.
        /// </summary>
        string _webAuthServer = "https://webauth-a.ultraconnect.com";
        /// <summary>
        /// Fixed TCP port used for the TLS connection to every relay host returned by web
        /// authentication.
        /// </summary>
        int _xtunPort = 8083;

        string _serial = "";
        string _passcode = "";
        /// <summary>
        /// Panel network port sent to the relay in the connection JSON. It defaults to 9999 when
        /// the panel data has no value.
        /// </summary>
        int _networkPort = 9999;

        /// <summary>
        /// One-shot timer (period 0) that drives every connection attempt. Failure paths call
        /// Change to fire it once more after ReconnectionInterval, and Disconnect disposes it.
        /// </summary>
        private System.Threading.Timer _kickStartTimer;
        private const int ReconnectionInterval = 20 * 1000;
        /// <summary>
        /// True between a reported "{}" success and a completed handshake. It keeps repeated
        /// attempts that fail at the second stage from raising UltraSyncCommsStatusOk again.
        /// </summary>
        private bool _skipRepeatUltraSyncEstablishedEvent = false; 

        /// <summary>
        /// Back-off delays in seconds used by Start: 5, 10, 30, 60, 300, 600. _timerIdx walks them
        /// and stays on the last one.
        /// </summary>
        private readonly List<int> _reconnectTimers;
        private int _timerIdx = 0;

        public UltraSyncConnection(IServiceResourceManager serviceResourceManager, IAppConfigurationAccessor appConfigurationAccessor, PanelData panelData)
            : base(serviceResourceManager, appConfigurationAccessor, panelData.Id)
        {

            _serial = panelData.SerialNo;
            _passcode = panelData.UltraSyncPasscode;
            _securityPassword = panelData.SecurityPassword;
            _networkPort = panelData.NetworkPort.HasValue ? panelData.NetworkPort.Value : 9999;
            _isUltraSyncConnection = true;

            if (!string.IsNullOrEmpty(panelData.WebAuthServer))
            {
                _webAuthServer = panelData.WebAuthServer;
            }

            _reconnectTimers = new List<int>()
            {
                5,10,30,60,5*60,10*60
            };
        }


        protected override void ProcessHeartbeatTimeout(ushort heartbeatTimeout)
        {
            // The interval is fixed at 20 seconds whatever timeout value the base class passes in.
            HeartbeatInterval = 20 * 1000; 

        }

        static byte[] GenerateHMAC(string text, byte[] keyBytes)
        {
            // The text is ASCII-encoded before hashing. The key is used as raw bytes, so each
            // chained step keys on the previous hash bytes, not on its hex string.
            var etext = new ASCIIEncoding().GetBytes(text);
            byte[] hash;
            using (var hmacsha256 = new HMACSHA256(keyBytes))
            {
                hash = hmacsha256.ComputeHash(etext);
            }
            return hash;
        }

        /// <summary>
        /// Builds a three-step chain. The timestamp is hashed with the driver key, then the relay
        /// request path is hashed with that result, then the serial is hashed with that. Only the
        /// last hash is returned, as 64 lowercase hex characters (32 bytes with dashes removed);
        /// the intermediate hex strings are overwritten.
        /// </summary>
        string DoHmacSignatue(string utctime)
        {
            // Calculate HMAC1 = hmac256(date, key)
            byte[] keyBytes = DriverConsts.HMAC_KEY;
            byte[] hash = GenerateHMAC(utctime, keyBytes);
            var sHmac1 = BitConverter.ToString(hash).Replace("-", "").ToLower();


            // Calculate HMAC2 = hmac256(request_path, HMAC1)
            hash = GenerateHMAC("/xquery/1.0/relay.json", hash);
            sHmac1 = BitConverter.ToString(hash).Replace("-", "").ToLower();

            // Calculate HMAC3 = hmac256(deviceID,HMAC2)
            hash = GenerateHMAC(_serial, hash);
            sHmac1 = BitConverter.ToString(hash).Replace("-", "").ToLower();

            _logger.LogDebug("HMAC3 {Hmac} - {serial}", sHmac1, _serial);
            return sHmac1;
        }


        protected override void Disconnect()
        {
            // The timer is disposed before the base disconnect so that no pending attempt fires on
            // a connection that is being torn down.
            _kickStartTimer?.Dispose();
            _kickStartTimer = null;
            base.Disconnect();
        }

        /// <summary>
        /// Establish a connection to the Ultrasync server.
        /// Note marked as async void
        /// </summary>
        /// <param name="state"></param>
        public async void EstablishConnection(object state)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    // Get URL date yyyyMMddTHHmmssZ , express in universal time (like UTC time)
                    var utctime = DateTime.UtcNow;
                    // The same formatted string is both signed and sent as the "date" field, so
                    // the two values always match.
                    var sTime = utctime.ToString("yyyyMMddTHHmmssZ");

                    // We want to send data in JSON
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // build URL
                    var url = _webAuthServer + "/xquery/1.0/relay.json";

                    var sHmac3 = DoHmacSignatue(sTime);

                    // Add data to POST request
                    var content = new FormUrlEncodedContent(new Dictionary<string, string>()
                       {
                           {"id",_serial },
                           {"passcode",_passcode },
                           {"apptype","titan" },
                           {"date",sTime },
                           {"signature",sHmac3}
                       });

                    // Send POST request
                    var response = await client.PostAsync(url, content);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Got a response
                        var strContent = response.Content.ReadAsStringAsync().Result;
                        _logger.LogDebug("{Content}", strContent);

                        // A 200 reply is treated as authenticated only when it carries both a web
                        // key and a relay server. Any other 200 body is reparsed as an error
                        // object.
                        WebAuthResponse result = JsonSerializer.Deserialize<WebAuthResponse>(strContent)!;
                        if (result.IsAuthenticated)
                        {

                            // Exceptions rethrown by ConnectToRelayServer land in the catch below,
                            // which also reschedules the timer.
                            await ConnectToRelayServer(result.relay_server, result.webkey);
                        }
                        else
                        {
                            // We have some kind of authentication/verification error. Do not retry.
                            UltraSyncErrorResponse errorResult = JsonSerializer.Deserialize<UltraSyncErrorResponse>(strContent)!;
                            var errorMsg = $"Failed to connect: {errorResult.error.message}"; 
                            _logger.LogInformation(errorMsg);
                            await RaisePanelStatusChangedEvent(EventCode.WebAuthFailed, errorMsg);
                            // The timer is rearmed for one more attempt after 20 seconds on this
                            // path as well as on the HTTP-status and exception paths.
                            _kickStartTimer?.Change(ReconnectionInterval, 0);
                        }
                    }
                    else
                    {
                        var errorMsg = $"Failed to connect to webauth: {response.StatusCode}";
                        await RaisePanelStatusChangedEvent(EventCode.WebAuthFailed, errorMsg);
                        _logger.LogWarning(errorMsg);
                        _kickStartTimer?.Change(ReconnectionInterval, 0);
                    }
                }
                catch (Exception ex)
                {
                    var errorMsg = $"Failed to connect to webauth: {ex.Message}";
                    await RaisePanelStatusChangedEvent(EventCode.WebAuthFailed, errorMsg);
                    _logger.LogWarning(errorMsg);
                    // if we can't connect to webauth then no point doing anything else
                    _kickStartTimer?.Change(ReconnectionInterval, 0);
                }
            }
        }

        /// <summary>
        /// The relay handshake is TLS, then a JSON line, then "{}\n", then a quoted token, then
        /// "OK". Any mismatch closes the sockets and rearms the timer. Certificate failures are
        /// reported as WebAuthFailed. Other exceptions close both streams and are rethrown to
        /// EstablishConnection.
        /// </summary>
        async Task ConnectToRelayServer(string relay_server,string webkey)
        {
            // Open the TCP connection
            var tcpclient = new TcpClient(relay_server, _xtunPort); // Connect to port

            _logger.LogInformation("Creating an SSL stream...");
            // Create an SSL stream
            var sslStream = new SslStream(tcpclient.GetStream(), false,
                new RemoteCertificateValidationCallback(ValidateServerCertificate), null);

            // Authentication is SSL and will fail unless trust worthy cert is used 
            try
            {
                // This calls ValidateServerCertificate. A false result surfaces as the
                // AuthenticationException handled below.
                sslStream.AuthenticateAsClient(relay_server);


                // Once authenticated construct the JSON message
                var refId_port_webkey = JsonSerializer.Serialize(new ConnectionJsonMessage()
                {
                    id = _serial,
                    port = _networkPort,
                    webkey = webkey
                }) + "\n";

                byte[] msg_buf = System.Text.Encoding.UTF8.GetBytes(refId_port_webkey);
                sslStream.Write(msg_buf);
                sslStream.Flush();

                // Send connection json message to start the connection
                var serverMessage = ReadConnectionResponse(sslStream,'\n');

                // This accepts only the exact three bytes '{', '}', '\n'. With '\n' as the marker,
                // ReadConnectionResponse returns exactly that when the relay sends "{}\n".
                if (serverMessage.Length == 3 && serverMessage[0] == '{' && serverMessage[1] == '}')
                {
                    var msg = "Sucessfully established ultrasync connection";
                    _logger.LogInformation(msg);
                    // May establish connection several times so must prevent duplicate ultrasync established events


                    if (!_skipRepeatUltraSyncEstablishedEvent)
                    {
                        await RaisePanelStatusChangedEvent(EventCode.UltraSyncCommsStatusOk, msg);
                        _skipRepeatUltraSyncEstablishedEvent = true;
                    }

                    // A leading quote cannot end the read, because the marker only counts once
                    // offset exceeds 1, so this collects a full quoted string up to its closing
                    // quote.
                    byte[] serverMessage2 = ReadConnectionResponse(sslStream,'"');

                    // This requires more than ten bytes with quotes at both ends, for example a
                    // 12-byte quoted 10-character token. Shorter or unquoted replies restart the
                    // whole process.
                    if (serverMessage2.Length > 10 && serverMessage2[0] == '"' && serverMessage2[serverMessage2.Length - 1] == '"')
                    {
                        // ok can connect now

                        sslStream.Write(Encoding.UTF8.GetBytes("OK"));
                        sslStream.Flush();
                        _logger.LogInformation("Sent OK to controller");

                        // Start the connection object
                        StartConnection(sslStream);
                        // allow ultrasync established message
                        _skipRepeatUltraSyncEstablishedEvent = false;
                    }
                    else
                    {
                        // Must restart connection process
                        sslStream.Close();
                        tcpclient.Close();
                        _kickStartTimer?.Change(ReconnectionInterval, 0);
                    }
                }
                else
                {                         
                    // Any first reply other than "{}\n" is parsed as the relay's error object, and
                    // its message is reported.
                    UltraSyncErrorResponse errorResult = JsonSerializer.Deserialize<UltraSyncErrorResponse>(serverMessage)!;
                    sslStream.Close();
                    tcpclient.Close();
                    await RaisePanelStatusChangedEvent(EventCode.WebAuthFailed, errorResult?.error.message);
                    _kickStartTimer?.Change(ReconnectionInterval, 0);
                }
            }
            catch (AuthenticationException ex)
            {
                // SSL Certificate error 
                _logger.LogWarning("Exception: {Message}", ex.Message);
                if (ex.InnerException != null)
                {
                    _logger.LogWarning("Inner exception: {ErrorMessage}", ex.InnerException.Message);
                }
                _logger.LogWarning("Authentication failed - closing the connection.");
                tcpclient.Close();

                await RaisePanelStatusChangedEvent(EventCode.WebAuthFailed, $"Ultrasync authentication failed: {ex.Message}");
                if (_kickStartTimer != null)
                {
                    _kickStartTimer.Change(ReconnectionInterval, 0);
                }
            }
            catch (Exception)
            {
                sslStream.Close();
                tcpclient.Close();
                throw;
            }
        }

        /// <summary>
        /// Reads one byte at a time into a 1024-byte buffer. It stops when a byte equals the marker
        /// at offset 2 or later, or when Read returns 0 at end of stream. The returned array
        /// includes the marker. For "{}\n", offsets 0 and 1 hold the braces and offset 2 matches
        /// '\n', giving 3 bytes.
        /// </summary>
        byte[] ReadConnectionResponse(SslStream sslStream, char marker)
        {
            // Read message from the server.
            byte[] serverBuffer = new byte[1024];
            int offset = 0;
            int bytes;

            do
            {
                // Read a buffer. 
                bytes = sslStream.Read(serverBuffer, offset, 1);

                if (bytes > 0)
                {
                    // if last char matches marker return
                    if (serverBuffer[offset] == marker && offset > 1)
                    {
                        offset += bytes;
                        break;
                    }
                    else
                    {
                        offset += bytes;
                    }
                }
            } while (bytes != 0);
            byte[] server_buffer_out = new byte[offset];
            System.Array.Copy(serverBuffer, server_buffer_out, offset);

            var msg = Encoding.UTF8.GetString(server_buffer_out);
            _logger.LogInformation("Connection response {msg} ", msg);
            return server_buffer_out;
        }

        /// <summary>
        /// A certificate is accepted only when there are no policy errors of any kind. Anything
        /// else is logged and rejected.
        /// </summary>
        private bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Check if certificate is valid
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            else
            {
                _logger.LogWarning("Certificate error: {error}", sslPolicyErrors);

                // Do not allow this client to communicate with unauthenticated servers.
                return false;
            }
        }

        public override void Start()
        {
            // Nothing is scheduled once the connection is Stopped. Otherwise a fresh token source
            // is created and one attempt is scheduled.
            if (_commsState != PanelCommsState.Stopped)
            {
                _tokenSource = new CancellationTokenSource();
                // The delay comes from the back-off table. The first call waits 5 s, the next 10
                // s, and so on, until every later call waits 600 s.
                _kickStartTimer = new System.Threading.Timer(EstablishConnection, null, _reconnectTimers.ElementAt(_timerIdx) * 1000, 0);

                if (_timerIdx < _reconnectTimers.Count - 1)
                {
                    _timerIdx++;
                }
            }
            
        }

        protected override void SetCommsState(PanelCommsState panelCommsState)
        {
            // The old state is checked before the base call, so the back-off index resets whenever
            // the state changes away from Connected, or is set again while Connected.
            if (_commsState == PanelCommsState.Connected)
            {
                _timerIdx = 0;
            }
            base.SetCommsState(panelCommsState);
        }
    }

    class WebAuthResponse
    {
        public string relay_server { get; set; }
        public string notify_server { get; set; }
        public string webkey { get; set; }
        public string product { get; set; }
        [JsonPropertyName("interface")]
        public string UltraSyncInterface { get; set; }
        public string[] features { get; set; }
        public string[] video_clips { get; set; }

        [JsonIgnore]
        public bool IsAuthenticated
        {
            get
            {
                // Both fields must be non-empty. JsonIgnore keeps this derived flag out of
                // serialization.
                return (!string.IsNullOrEmpty(webkey)) && (!string.IsNullOrEmpty(relay_server));
            }
        }
    }

    class UltraSyncErrorMessage
    {
        public int code { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// This is the shape of error bodies from both the web authentication reply and the relay's
    /// first line, with the text read from error.message.
    /// </summary>
    class UltraSyncErrorResponse
    {
        public UltraSyncErrorMessage error { get; set; }
    }

}
