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
using System.Reflection;
using System.Text.Json;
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

            var port = FreePort();
            var dir = typeof(WebHostTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "WebHostDir").Value;
            var start = new ProcessStartInfo("dotnet", "quadavan.Web.Host.dll")
            {
                RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = dir,
            };
            start.Environment["ConnectionStrings__Default"] = ConnectionString;
            start.Environment["Kestrel__Endpoints__Http__Url"] = $"http://localhost:{port}";
            _host = Process.Start(start);
            _host.OutputDataReceived += (_, e) => { if (e.Data != null) _output.Add(e.Data); };
            _host.BeginOutputReadLine();
            _client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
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

        [Fact]
        public async Task An_exported_file_is_downloaded_by_its_token_and_an_unknown_token_is_not_found()
        {
            await WaitForLine("Application started");
            var signIn = await _client.PostAsJsonAsync("api/TokenAuth/Authenticate", new { userNameOrEmailAddress = "admin", password = "123qwe" });
            var token = (await signIn.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetProperty("accessToken").GetString();
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var file = (await _client.GetFromJsonAsync<JsonElement>("api/services/app/WmsSites/GetSitesToExcel")).GetProperty("result");
            var url = $"File/DownloadTempFile?fileType={Uri.EscapeDataString(file.GetProperty("fileType").GetString())}&fileName={file.GetProperty("fileName").GetString()}&fileToken=";

            var download = await _client.GetAsync(url + file.GetProperty("fileToken").GetString());
            download.EnsureSuccessStatusCode();
            Assert.Equal(file.GetProperty("fileType").GetString(), download.Content.Headers.ContentType.MediaType);
            Assert.Equal("PK", System.Text.Encoding.ASCII.GetString((await download.Content.ReadAsByteArrayAsync())[..2]));

            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync(url + Guid.NewGuid().ToString("N"))).StatusCode);
        }

        [Fact]
        public async Task A_renamed_door_is_saved_and_the_host_stays_up_for_the_next_request()
        {
            await SignIn();
            var controllerId = UsingDbContext(db =>
            {
                var controller = new Entities.Device { TenantId = 1, Type = DeviceType.Controller, Name = "Controller", Enabled = true };
                db.Devices.Add(controller);
                db.SaveChanges();
                controller.Address = controller.Id;
                controller.DeviceUid = UidHelper.BuildDeviceUid(DeviceType.Controller, 0, controller.Id);
                return controller.Id;
            });
            var created = await _client.PostAsJsonAsync("api/services/app/WmsDevices/CreateOrEdit",
                new { type = (int)DeviceType.Door, parentId = controllerId, address = 1, name = "Door", enabled = true });
            var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetProperty("id").GetInt32();
            var renamed = await _client.PostAsJsonAsync("api/services/app/WmsDevices/CreateOrEdit",
                new { id, type = (int)DeviceType.Door, parentId = controllerId, address = 1, name = "Front door", enabled = true });
            renamed.EnsureSuccessStatusCode();

            // the saved device's Completed handler (its UltraSync lookup) has run by now; the host is still there
            await Task.Delay(1000);
            var edit = await _client.GetFromJsonAsync<JsonElement>($"api/services/app/WmsDevices/GetDeviceForEdit?Id={id}");
            Assert.Equal("Front door", edit.GetProperty("result").GetProperty("device").GetProperty("name").GetString());
            Assert.False(_host.HasExited);
        }

        [Fact]
        public async Task The_card_holder_edit_form_opens_and_a_missing_card_holder_is_reported()
        {
            await SignIn();
            var departmentId = UsingDbContext(db =>
            {
                var department = new Entities.Department { TenantId = 1, Name = "Sales" };
                db.Departments.Add(department);
                db.SaveChanges();
                return department.Id;
            });
            var created = await _client.PostAsJsonAsync("api/services/app/WmsCardHolders/CreateOrEdit",
                new { cardHolderDto = new { lastName = "Smith", firstName = "Ann", departmentId } });
            var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetInt32();

            var edit = await _client.GetFromJsonAsync<JsonElement>($"api/services/app/WmsCardHolders/GetCardHolderForEdit?Id={id}");
            Assert.Equal("Smith", edit.GetProperty("result").GetProperty("cardHolderDto").GetProperty("lastName").GetString());

            var missing = await (await _client.GetAsync("api/services/app/WmsCardHolders/GetCardHolderForEdit?Id=999999")).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Contains("999999", missing.GetProperty("error").GetProperty("message").GetString());
        }

        private async Task SignIn()
        {
            await WaitForLine("Application started");
            var signIn = await _client.PostAsJsonAsync("api/TokenAuth/Authenticate", new { userNameOrEmailAddress = "admin", password = "123qwe" });
            var token = (await signIn.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetProperty("accessToken").GetString();
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        private static T UsingDbContext<T>(Func<quadavanDbContext, T> func)
        {
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            quadavanDbContextConfigurer.Configure(builder, ConnectionString);
            using var db = new quadavanDbContext(builder.Options);
            return func(db);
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
