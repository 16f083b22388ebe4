/*
 * Runs a fixed series of startup checks on the video layer and logs a pass or fail line for each,
 * followed by the totals. RunAsync awaits the tests one after another through Test, which counts a
 * test as passed unless it throws. Assert turns a false condition into an exception carrying the
 * message. Some tests build a fresh provider via CreateProvider and drive it through its simulate
 * methods, its public API, or reflection into VideoIntegrationBase. Others check JSON handling of
 * the config models, a local URL-derivation helper and constants from the shared IPC code.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using quadavan.Services.Video.Models;
using quadavan.Services.Video.Providers;
using quadavan.Services.Video.Providers.Milestone;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;

namespace quadavan.Services.Video
{
    /// <summary>
    /// Startup self-test for VideoService.
    /// Exercises the provider layer end-to-end with synthetic events, without requiring
    /// a VMS connection. Results are logged; failures are logged as errors, never fatal.
    /// </summary>
    internal class VideoServiceSelfTest
    {
        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Tallies kept for the life of the instance. They are not reset, so a second RunAsync adds
        /// to them.
        /// </summary>
        private int _passed;
        private int _failed;

        public VideoServiceSelfTest(ILogger logger, ILoggerFactory loggerFactory)
        {
            _logger = logger;
            _loggerFactory = loggerFactory;
        }

        public async Task RunAsync()
        {
            _logger.LogInformation("VideoService self-test: starting");

            // Each test finishes before the next starts, and a failure does not skip later tests.
            await Test("1  SimulateAlarm fires EventReceived with correct fields", TestSimulateAlarm);
            await Test("2  GetStreamInfoAsync returns null when not connected", TestGetStreamInfoNotConnected);
            await Test("3  VideoServiceMetrics counters do not throw", TestMetrics);
            await Test("4  VideoSettings deserializes ApiGatewayUrl from JSON", TestVideoSettingsDeserialization);
            await Test("5  VideoIntegrationConfig deserializes from JSON", TestVideoSystemConfigDeserialization);
            await Test("6  ReconnectAttempted fires when not connected", TestReconnectEvent);
            await Test("7  IpcMsgType.CloseVideoAlarm has expected value (55)", TestCloseVideoAlarmMsgType);
            await Test("8  RmqIpcConstants.VideoServiceQueue has expected value", TestVideoServiceQueueName);
            await Test("9  VideoIntegrationConfig serializes with camelCase property names", TestVideoSystemConfigSerialization);
            await Test("10 VideoIntegrationConfig password round-trips through JSON", TestVideoSystemConfigPasswordRoundTrip);
            await Test("11 CameraOffline event fires EventReceived with correct type", TestCameraOfflineEvent);
            await Test("12 CameraOnline event fires EventReceived with correct type", TestCameraOnlineEvent);
            await Test("13 WebSocket URL derived correctly from http apiBase", TestWebSocketUrlHttp);
            await Test("14 WebSocket URL derived correctly from https apiBase", TestWebSocketUrlHttps);

            _logger.LogInformation("VideoService self-test: complete — passed={Passed} failed={Failed}",
                _passed, _failed);
        }

        // ── Individual tests ──

        private async Task Test(string name, Func<Task> test)
        {
            try
            {
                // Any exception, including one from Assert, counts as a failure, and only its
                // message is logged.
                await test();
                _passed++;
                _logger.LogInformation("VideoService self-test PASS: {Name}", name);
            }
            catch (Exception ex)
            {
                _failed++;
                _logger.LogError("VideoService self-test FAIL: {Name} — {Error}", name, ex.Message);
            }
        }

        private static void Assert(bool condition, string message)
        {
            // A plain Exception is thrown so that Test's catch-all records it as a failed check.
            if (!condition) throw new Exception(message);
        }

        private Task TestSimulateAlarm()
        {
            // The using declaration disposes the provider when the test returns.
            using var provider = CreateProvider();
            VideoSystemEvent? received = null;

            // The handler stores the event in a local. The checks right after the simulate call
            // rely on the event being raised synchronously inside it.
            provider.EventReceived += (_, e) => received = e;

            provider.SimulateAlarm("test-camera-1", "Test Camera");

            Assert(received != null, "EventReceived should have fired");
            Assert(received!.Type == VideoEventType.AlarmTriggered,
                $"Type should be AlarmTriggered but was {received.Type}");
            Assert(received.CameraId == "test-camera-1",
                $"CameraId mismatch: {received.CameraId}");
            Assert(received.CameraName == "Test Camera",
                $"CameraName mismatch: {received.CameraName}");
            // Allows up to 5 seconds between the event's timestamp and this check.
            Assert(received.Timestamp > DateTime.UtcNow.AddSeconds(-5),
                "Timestamp should be recent");
            return Task.CompletedTask;
        }

        private async Task TestGetStreamInfoNotConnected()
        {
            using var provider = CreateProvider();
            // This provider never had ConnectAsync called, so it has no session.
            var result = await provider.GetStreamInfoAsync("test-camera-1");
            Assert(result == null, "GetStreamInfoAsync should return null when not connected");
        }

        private Task TestMetrics()
        {
            // All metric calls must not throw when disabled or enabled.
            var enabled = new VideoServiceMetrics(_logger, enabled: true);
            // Each Start is recorded immediately, so the logged times are near zero. The test only
            // shows that the calls complete without throwing.
            var db = enabled.StartDbLoad();
            enabled.RecordDbLoad(db);

            var connect = enabled.StartConnect();
            enabled.RecordConnect(connect, "Milestone");
            // A timestamp 50 ms in the past adds an age of about 50 ms to the counters.
            enabled.RecordEventReceivedNoTimer(DateTime.UtcNow.AddMilliseconds(-50));
            enabled.RecordEventDropped();
            enabled.RecordReconnectAttempt();
            var sw = enabled.StartStreamUrlRequest();
            enabled.RecordStreamUrlRequest(sw, "test-camera");

            // Disabled path
            var disabled = new VideoServiceMetrics(_logger, enabled: false);
            // The disabled instance has no timer, and only its counter methods are exercised.
            disabled.RecordEventDropped();
            disabled.RecordReconnectAttempt();

            return Task.CompletedTask;
        }

        private Task TestVideoSettingsDeserialization()
        {
            var json = "{\"VideoSettings\":{\"ApiGatewayUrl\":\"https://milestone-server/API/rest/v1\"}}";
            // Case-insensitive matching lets the PascalCase keys in the JSON bind to the model
            // properties.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            var wrapper = JsonSerializer.Deserialize<VideoSettingsWrapper>(json, options);

            Assert(wrapper?.VideoSettings != null, "VideoSettings should deserialize");
            Assert(wrapper!.VideoSettings.ApiGatewayUrl == "https://milestone-server/API/rest/v1",
                $"ApiGatewayUrl mismatch");
            return Task.CompletedTask;
        }

        private Task TestVideoSystemConfigDeserialization()
        {
            // The input uses camelCase keys. Password is supplied but only the other three fields
            // are asserted.
            var json = "{\"providerType\":\"Milestone\",\"serverUrl\":\"https://milestone-server\",\"username\":\"svc\",\"password\":\"secret\"}";
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            var config = JsonSerializer.Deserialize<VideoIntegrationConfig>(json, options);

            Assert(config != null, "VideoIntegrationConfig should deserialize");
            Assert(config!.ProviderType == "Milestone", $"ProviderType mismatch");
            Assert(config.ServerUrl == "https://milestone-server", $"ServerUrl mismatch");
            Assert(config.Username == "svc", $"Username mismatch");
            return Task.CompletedTask;
        }

        private async Task TestReconnectEvent()
        {
            using var provider = CreateProvider();

            // Attempt connection to an unreachable URL — IsConnected will be false and
            // the reconnect timer is created.
            await provider.ConnectAsync(new VideoIntegrationConfig
            {
                ProviderType = "Milestone",
                ServerUrl = "http://0.0.0.0:0",
            });

            // ConnectAsync has already run, so the base class created the reconnect timer even
            // though the login failed.
            Assert(!provider.IsConnected, "IsConnected should be false after failed connect");

            // Wire event and manually trigger the timer callback via reflection.
            bool reconnectFired = false;
            // Attached after ConnectAsync, so it counts only the tick forced below.
            provider.ReconnectAttempted += (_, _) => reconnectFired = true;

            // Reflection is needed because the timer is a private field of VideoIntegrationBase.
            // If the field is renamed, timer is null, Change is skipped and the test fails at the
            // assert below.
            var timerField = typeof(VideoIntegrationBase).GetField(
                "_reconnectTimer",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var timer = (System.Threading.Timer?)timerField?.GetValue(provider);
            // Change to 0 ms due (no recurring) so the timer fires once now.
            timer?.Change(0, Timeout.Infinite);

            // Wait up to 2 s for the callback to race to completion.
            // The callback invokes the event synchronously before the async reconnect attempt.
            var deadline = DateTime.UtcNow.AddSeconds(2);
            // Polls every 50 ms, about 40 checks before the 2 s deadline.
            while (!reconnectFired && DateTime.UtcNow < deadline)
                await Task.Delay(50);

            Assert(reconnectFired, "ReconnectAttempted should have fired when IsConnected = false");

            // Disposes the timer so no more ticks run once the test ends. The using declaration
            // then disposes the provider.
            await provider.DisconnectAsync();
        }

        private Task TestCloseVideoAlarmMsgType()
        {
            var value = (int)IpcMsgType.CloseVideoAlarm;
            // Compares the enum's numeric value, so renumbering IpcMsgType members makes this test
            // fail.
            Assert(value == 55, $"CloseVideoAlarm should be 55 but was {value}");
            return Task.CompletedTask;
        }

        private Task TestVideoServiceQueueName()
        {
            var expected = "lordavo.VideoServiceQueue";
            // Ordinal string equality, so case differences also fail.
            Assert(RmqIpcConstants.VideoServiceQueue == expected,
                $"VideoServiceQueue should be '{expected}' but was '{RmqIpcConstants.VideoServiceQueue}'");
            return Task.CompletedTask;
        }

        private Task TestVideoSystemConfigSerialization()
        {
            var original = new VideoIntegrationConfig
            {
                ProviderType = "Milestone",
                ServerUrl = "https://milestone-server",
                Username = "svc",
                Password = "secret",
            };
            // Default serializer options are used, so camelCase output has to come from the model
            // type itself.
            var json = JsonSerializer.Serialize(original);

            Assert(json.Contains("\"providerType\""), $"Expected camelCase 'providerType' in JSON but got: {json}");
            Assert(json.Contains("\"serverUrl\""), $"Expected camelCase 'serverUrl' in JSON but got: {json}");
            // Ensures no PascalCase copy of the property is written alongside the camelCase one.
            Assert(!json.Contains("\"ProviderType\""), "JSON should not contain PascalCase 'ProviderType'");
            return Task.CompletedTask;
        }

        private Task TestVideoSystemConfigPasswordRoundTrip()
        {
            var original = new VideoIntegrationConfig
            {
                ProviderType = "Milestone",
                Password = "s3cr3t!",
            };
            var json = JsonSerializer.Serialize(original);
            // Serialized with defaults and read back case-insensitively, so this passes as long as
            // Password is both written out and read in.
            var recovered = JsonSerializer.Deserialize<VideoIntegrationConfig>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            Assert(recovered?.Password == "s3cr3t!", $"Password should round-trip but got: {recovered?.Password}");
            return Task.CompletedTask;
        }

        private Task TestCameraOfflineEvent()
        {
            using var provider = CreateProvider();
            VideoSystemEvent? received = null;

            provider.EventReceived += (_, e) => received = e;
            // Each test gets its own provider, so the offline and online checks for the same id
            // share no state.
            provider.SimulateCameraOffline("cam-1");

            Assert(received != null, "EventReceived should have fired");
            Assert(received!.Type == VideoEventType.CameraOffline,
                $"Type should be CameraOffline but was {received.Type}");
            Assert(received.CameraId == "cam-1", $"CameraId mismatch: {received.CameraId}");
            return Task.CompletedTask;
        }

        private Task TestCameraOnlineEvent()
        {
            using var provider = CreateProvider();
            VideoSystemEvent? received = null;

            provider.EventReceived += (_, e) => received = e;
            provider.SimulateCameraOnline("cam-1");

            Assert(received != null, "EventReceived should have fired");
            Assert(received!.Type == VideoEventType.CameraOnline,
                $"Type should be CameraOnline but was {received.Type}");
            Assert(received.CameraId == "cam-1", $"CameraId mismatch: {received.CameraId}");
            return Task.CompletedTask;
        }

        private Task TestWebSocketUrlHttp()
        {
            // Traced: the http scheme becomes ws, the /API/rest/v1 suffix is cut off and
            // /api/ws/events/v1 is appended.
            var result = DeriveWebSocketUrl("http://10.0.41.51/API/rest/v1");
            Assert(result == "ws://10.0.41.51/api/ws/events/v1",
                $"WebSocket URL mismatch: {result}");
            return Task.CompletedTask;
        }

        private Task TestWebSocketUrlHttps()
        {
            var result = DeriveWebSocketUrl("https://milestone-server/API/rest/v1");
            Assert(result == "wss://milestone-server/api/ws/events/v1",
                $"WebSocket URL mismatch: {result}");
            return Task.CompletedTask;
        }

        private static string DeriveWebSocketUrl(string apiBase)
        {
            var wsBase = apiBase.Replace("http://", "ws://").Replace("https://", "wss://");
            // Case-insensitive, last occurrence. If the suffix is absent, this gives -1 and
            // Substring throws, which Test records as a failure.
            var restIdx = wsBase.LastIndexOf("/API/rest/v1", StringComparison.OrdinalIgnoreCase);
            var baseUrl = wsBase.Substring(0, restIdx);
            // Anything after the matched suffix is dropped, and the fixed events path is appended
            // to the host part.
            return baseUrl + "/api/ws/events/v1";
        }

        /// <summary>
        /// A new provider per call, each with its own logger, so tests share no connection or event
        /// state.
        /// </summary>
        private MilestoneVideoIntegration CreateProvider() =>
            new MilestoneVideoIntegration(_loggerFactory.CreateLogger<MilestoneVideoIntegration>());

        /// <summary>Local wrapper for JSON with a top-level VideoSettings object.</summary>
        private class VideoSettingsWrapper
        {
            /// <summary>
            /// Nullable so the test can assert that the section was present in the JSON.
            /// </summary>
            public VideoSettings? VideoSettings { get; set; }
        }
    }
}
