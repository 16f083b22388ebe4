using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.DeviceControls;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Shared;
using Xunit;

namespace quadavan.Tests.Web
{
    /// <summary>
    /// The web host as the README starts it (`dotnet quadavan.Web.Host.dll` in its build folder), on a database of its
    /// own: it seeds, signs the seeded tenant admin in through TokenAuth and serves the app services to the bearer.
    /// </summary>
    [Collection("Web host")]
    public class WebHostTests : IDisposable
    {
        private const string ConnectionString = "Host=localhost;Database=quadavan_webhost_tests;Username=quadavan;Password=quadavan";
        private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
        private readonly int _port;
        private readonly HttpClient _client;
        private Process _host;

        public WebHostTests()
        {
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            quadavanDbContextConfigurer.DatabaseType = "PostgreSQL";
            quadavanDbContextConfigurer.Configure(builder, ConnectionString);
            using (var db = new quadavanDbContext(builder.Options))
            {
                db.Database.EnsureDeleted();
                db.Database.EnsureModelCreated();
            }

            _port = FreePort();
            _client = new HttpClient { BaseAddress = new Uri($"http://localhost:{_port}/") };
            _client.DefaultRequestHeaders.Add("Abp-TenantId", "1");
        }

        /// <summary>Starts the host with its settings and these (environment variables).</summary>
        private void Start(params (string Name, string Value)[] settings)
        {
            var dir = typeof(WebHostTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "WebHostDir").Value;
            var start = new ProcessStartInfo("dotnet", "quadavan.Web.Host.dll")
            {
                RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = dir,
            };
            start.Environment["ConnectionStrings__Default"] = ConnectionString;
            start.Environment["Kestrel__Endpoints__Http__Url"] = $"http://localhost:{_port}";
            foreach (var setting in settings)
                start.Environment[setting.Name] = setting.Value;
            _host = Process.Start(start);
            _host.OutputDataReceived += (_, e) => { if (e.Data != null) _output.Add(e.Data); };
            _host.BeginOutputReadLine();
        }

        [Fact]
        public async Task The_seeded_admin_gets_a_token_and_creates_and_lists_a_site()
        {
            Start();
            await WaitForLine("Application started");

            var wrong = await _client.PostAsJsonAsync("api/TokenAuth/Authenticate", new { userNameOrEmailAddress = "admin", password = "wrong" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

            var signIn = await _client.PostAsJsonAsync("api/TokenAuth/Authenticate", new { userNameOrEmailAddress = "admin", password = "123qwe" });
            signIn.EnsureSuccessStatusCode();
            var token = (await signIn.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetProperty("accessToken").GetString();
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var created = await _client.PostAsJsonAsync("api/services/app/WmsSites/CreateOrEdit", new { name = "North site" });
            created.EnsureSuccessStatusCode();
            var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetInt32();

            var sites = await _client.GetFromJsonAsync<JsonElement>("api/services/app/WmsSites/GetAll?MaxResultCount=100");
            var site = sites.GetProperty("result").GetProperty("items").EnumerateArray().Single(s => s.GetProperty("id").GetInt32() == id);
            Assert.Equal("North site", site.GetProperty("name").GetString());

            // ConnectionStrings__Default points the whole host, the services' own contexts included, at the test's database
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            quadavanDbContextConfigurer.Configure(builder, ConnectionString);
            using var db = new quadavanDbContext(builder.Options);
            Assert.Equal("North site", db.Sites.IgnoreQueryFilters().Single(s => s.Id == id).Name);
        }

        /// <summary>
        /// ServiceSettings:EmbeddedCommsEngine runs the comms engine in the web host (quadavanWebHostModule): the panel
        /// service gets as far as the service distribution's NotLicensed refusal (no licence is made), and the firmware
        /// store (S3Firmware settings, at the S3 stand-in) answers on its queue.
        /// </summary>
        [Fact]
        public async Task The_embedded_comms_engine_starts_the_panel_service_and_the_firmware_store()
        {
            var folder = Directory.CreateTempSubdirectory("firmware").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "firmware"));
            File.WriteAllText(Path.Combine(folder, "firmware", "firmware.json"), JsonSerializer.Serialize(new FirmwareRepoJson
            {
                firmware_list = new List<FirmwareInfo> { new FirmwareInfo { version = "10.1.900002", firmware_type = FirmwareType.TS1016, path = "ts1016.bin" } }
            }));
            int s3Port = FreePort();
            using var store = new S3StandIn.ObjectStore(folder, s3Port);
            using var cts = new CancellationTokenSource();
            _ = store.RunAsync(cts.Token);

            Start(("ServiceSettings__EmbeddedCommsEngine", "true"), ("S3Firmware__ServiceUrl", $"http://127.0.0.1:{s3Port}"));

            await WaitForLine("Panel service is not registered with the service distribution NotLicensed");
            // the host starts its firmware store after the panel service: a query sent before it listens goes unanswered
            var firmwares = await FirmwareServiceClient.GetAvailableFirmwaresAsync(FirmwareType.TS1016)
                ?? await FirmwareServiceClient.GetAvailableFirmwaresAsync(FirmwareType.TS1016);
            Assert.Equal("10.1.900002", Assert.Single(firmwares).version);
            cts.Cancel();
        }

        private async Task WaitForLine(string text)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromSeconds(120))
            {
                if (!_output.TryTake(out var line))
                    await Task.Delay(100);
                else if (line.Contains(text))
                    return;
            }
            Assert.Fail($"no \"{text}\" was written");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _client.Dispose();
            if (_host != null && !_host.HasExited) _host.Kill(entireProcessTree: true);
        }
    }
}
