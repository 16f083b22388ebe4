using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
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
        private readonly Process _host;
        private readonly HttpClient _client;
        private readonly int _port = FreePort();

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

            var dir = typeof(WebHostTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "WebHostDir").Value;
            var start = new ProcessStartInfo("dotnet", "quadavan.Web.Host.dll")
            {
                RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = dir,
            };
            start.Environment["ConnectionStrings__Default"] = ConnectionString;
            start.Environment["Kestrel__Endpoints__Http__Url"] = $"http://localhost:{_port}";
            _host = Process.Start(start);
            _host.OutputDataReceived += (_, e) => { if (e.Data != null) _output.Add(e.Data); };
            _host.BeginOutputReadLine();
            _client = new HttpClient { BaseAddress = new Uri($"http://localhost:{_port}/") };
            _client.DefaultRequestHeaders.Add("Abp-TenantId", "1");
        }

        [Fact]
        public async Task The_seeded_admin_gets_a_token_and_creates_and_lists_a_site()
        {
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
        /// A card programmer's link, /scp (022's ScpComms connects to it), reaches CardProgrammerService, which decrypts the
        /// programmer's first message with the key of the product's key resource. The first commit lacks that resource, so
        /// the host passes no key and no programmer gets a session: the host ends the socket.
        /// </summary>
        [Fact]
        public async Task A_card_programmer_on_scp_gets_no_session_without_the_products_key()
        {
            await WaitForLine("Application started");
            var programmer = new ClientWebSocket();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await programmer.ConnectAsync(new Uri($"ws://localhost:{_port}/scp"), timeout.Token);

            var connect = CryptoHelper.Encrypt(JsonSerializer.Serialize(new { ApiKey = "scp-key-1" }), new byte[32]);
            await programmer.SendAsync(Encoding.UTF8.GetBytes(Convert.ToBase64String(connect)), WebSocketMessageType.Text, true, timeout.Token);

            await Assert.ThrowsAsync<WebSocketException>(() => programmer.ReceiveAsync(new byte[8192], timeout.Token));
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
            if (!_host.HasExited) _host.Kill(entireProcessTree: true);
        }
    }
}
