/*
 * Checks the video provider against a local VmsServer started on a free loopback port for each
 * test. xUnit creates the class anew for each test, so each test gets its own server, port and one
 * camera. Provider events are pushed from its EventReceived handler into a blocking collection.
 * Next and WaitUntil poll with deadlines, so a missing event fails the test with a timeout instead
 * of hanging it. Dispose cancels the server's run loop and then disposes the server.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Abp.Dependency;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MilestoneStandIn;
using quadavan;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using quadavan.Services.Video.Models;
using quadavan.Services.Video.Providers.Milestone;
using Xunit;

namespace quadavan.Tests.Services.Host
{
    /// <summary>
    /// Video: the Milestone provider that VideoService creates for a "milestone" video system,
    /// against the video management server's stand-in (stubs/MilestoneStandIn) on a free port.
    /// </summary>
    [Collection(ServicesHostCollection.Name)]
    public class VideoMilestoneTests : IDisposable
    {
        private readonly ServicesHostFixture _fixture;
        private readonly VmsServer _server;
        /// <summary>
        /// Cancelled in Dispose to end the RunAsync loop started in the constructor.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        private readonly int _port;

        public VideoMilestoneTests(ServicesHostFixture fixture)
        {
            _fixture = fixture;
            // Port 0 lets the OS choose a free port. The listener is stopped so VmsServer can bind
            // that port next.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Config succeeds only when its password equals the one given here; the wrong-password
            // test relies on this.
            _server = new VmsServer(_port, "operator", "secret");
            _server.AddCamera("cam-1", "Front door");
            // RunAsync is not awaited; it runs in the background until _stop is cancelled.
            _ = _server.RunAsync(_stop.Token);
        }

        /// <summary>
        /// ServerUrl is host:port with no scheme.
        /// </summary>
        private VideoIntegrationConfig Config(string password) => new()
        {
            ProviderType = "milestone",
            ServerUrl = $"127.0.0.1:{_port}",
            Username = "operator",
            Password = password
        };

        [Fact]
        public async Task The_provider_finds_the_cameras_reports_alarms_and_outages_and_closes_alarms()
        {
            var provider = new MilestoneVideoIntegration(NullLogger<MilestoneVideoIntegration>.Instance);
            var events = new BlockingCollection<VideoSystemEvent>();
            // Events can arrive on another thread. The blocking collection hands them to Next.
            provider.EventReceived += (_, e) => events.Add(e);

            Assert.True(await provider.ConnectAsync(Config("secret")));
            var camera = Assert.Single(await provider.DiscoverCamerasAsync());
            Assert.Equal("Front door", camera.Name);
            Assert.Equal("cam-1-stream-1", Assert.Single(camera.Streams).StreamReferenceId);

            _server.RaiseAlarm("cam-1", "Motion", "Motion at the front door");
            // Next drops every event that does not match, so later calls see only events after
            // this one.
            var alarm = Next(events, e => e.Type == VideoEventType.AlarmTriggered);
            Assert.Equal("cam-1", alarm.CameraId);

            // The outage is raised only once the provider is subscribed, so the offline event can
            // reach it.
            await WaitUntil(() => _server.SubscriberCount > 0);
            await _server.SetCameraOnline("cam-1", false);
            Assert.Equal("cam-1", Next(events, e => e.Type == VideoEventType.CameraOffline).CameraId);

            await provider.CloseAlarmAsync("cam-1");
            // After the close, the server holds exactly one recorded level for cam-1.
            Assert.Equal(new[] { 11 }, _server.AlarmLevels("cam-1"));
            Next(events, e => e.Type == VideoEventType.AlarmClosed);

            await provider.DisconnectAsync();
        }

        [Fact]
        public async Task A_wrong_password_leaves_the_provider_disconnected()
        {
            var provider = new MilestoneVideoIntegration(NullLogger<MilestoneVideoIntegration>.Instance);

            // A failed connect leaves IsConnected false, and discovery then returns an empty list
            // instead of throwing.
            Assert.False(await provider.ConnectAsync(Config("wrong")));
            Assert.False(provider.IsConnected);
            Assert.Empty(await provider.DiscoverCamerasAsync());
            await provider.DisconnectAsync();
        }

        [Fact]
        public async Task A_disabled_provider_stays_disconnected_when_its_settings_change()
        {
            var provider = new MilestoneVideoIntegration(NullLogger<MilestoneVideoIntegration>.Instance);
            Assert.True(await provider.ConnectAsync(Config("secret")));
            await provider.DisableAsync();

            // Even with the flag set to true, a disabled provider must not reconnect on a settings
            // change.
            await provider.UpdateConfigAsync(Config("secret"), true);

            Assert.False(provider.IsConnected);
            await provider.DisconnectAsync();
        }

        [Fact]
        public async Task Without_a_video_licence_the_service_registers_no_video_system()
        {
            // The resource manager comes from the fixture's container. With no licence there,
            // connecting does not throw, but the system is never registered, so discovery for id 1
            // throws.
            var videoService = new VideoService(NullLogger<VideoService>.Instance, NullLoggerFactory.Instance,
                _fixture.Resolve<IServiceResourceManager>());

            await videoService.ConnectNewVideoIntegrationAsync(1, "video-1", Config("secret"));

            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => videoService.DiscoverCamerasAsync(1));
            Assert.Contains("not registered", refused.Message);
        }

        /// <summary>
        /// Takes events in 200 ms slices until one matches or 20 s pass, then throws
        /// TimeoutException. Events that do not match are discarded.
        /// </summary>
        private static VideoSystemEvent Next(BlockingCollection<VideoSystemEvent> events, Func<VideoSystemEvent, bool> match)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadline)
            {
                if (events.TryTake(out var e, TimeSpan.FromMilliseconds(200)) && match(e)) return e;
            }
            throw new TimeoutException("no such video event");
        }

        /// <summary>
        /// Checks the condition every 100 ms and throws TimeoutException once it is still false
        /// after 20 s.
        /// </summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException();
                await Task.Delay(100);
            }
        }

        public void Dispose()
        {
            // Cancelling first stops the run loop before the server is disposed.
            _stop.Cancel();
            _server.Dispose();
        }
    }
}
