/*
 * Runs the built web host as a child dotnet process for each test, against a PostgreSQL database
 * that the constructor drops and recreates, and drives it over HTTP, a SignalR hub, a WebSocket
 * and RabbitMQ. Each test calls StartAsync, optionally with extra environment settings. StartAsync
 * launches the process and waits for the host's "Application started" line on its captured
 * standard output. SignInAsAdmin then puts the bearer token on the shared HttpClient.
 * UsingDbContext opens short-lived contexts on the same database to seed rows before a request or
 * to check them afterwards. Dispose kills the host process tree.
 */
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
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using quadavan.DeviceControls;
using quadavan.Entities;
using quadavan.EntityFrameworkCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Ipc;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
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
        /// <summary>
        /// StartAsync passes this to the host as ConnectionStrings__Default, so the host and
        /// UsingDbContext read and write the same rows.
        /// </summary>
        private const string ConnectionString = "Host=localhost;Database=quadavan_webhost_tests;Username=quadavan;Password=quadavan";
        /// <summary>
        /// The host's output handler fills this. WaitForLine removes lines as it reads them, so a
        /// later wait only sees lines that are still unread.
        /// </summary>
        private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
        /// <summary>
        /// Stays null until StartAsync runs; Dispose checks for null.
        /// </summary>
        private Process _host;
        private readonly HttpClient _client;
        /// <summary>
        /// Each test gets a new instance of the class, so each test gets a port of its own.
        /// </summary>
        private readonly int _port = FreePort();

        public WebHostTests()
        {
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            // UsingDbContext is static and never sets DatabaseType, so it relies on this
            // constructor having set it.
            quadavanDbContextConfigurer.DatabaseType = "PostgreSQL";
            quadavanDbContextConfigurer.Configure(builder, ConnectionString);
            using (var db = new quadavanDbContext(builder.Options))
            {
                // Each test starts from an empty database, which the host then seeds when it
                // starts.
                db.Database.EnsureDeleted();
                db.Database.EnsureModelCreated();
            }

            _client = new HttpClient { BaseAddress = new Uri($"http://localhost:{_port}/") };
            // Every request goes out as tenant 1. The admin sign-in and the rows the tests seed
            // with TenantId 1 belong to that tenant.
            _client.DefaultRequestHeaders.Add("Abp-TenantId", "1");
        }

        /// <summary>Starts the host with its settings and these (environment variables), and waits until it listens.</summary>
        private async Task StartAsync(params (string Name, string Value)[] settings)
        {
            // The host's build folder is read from a WebHostDir metadata attribute on the test
            // assembly. Single throws if the attribute is missing or appears twice.
            var dir = typeof(WebHostTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "WebHostDir").Value;
            var start = new ProcessStartInfo("dotnet", "quadavan.Web.Host.dll")
            {
                RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = dir,
            };
            // Double underscores map to nested configuration keys, here ConnectionStrings:Default
            // and Kestrel:Endpoints:Http:Url. These keys are set before the loop, so a caller's
            // setting with the same name replaces them.
            start.Environment["ConnectionStrings__Default"] = ConnectionString;
            start.Environment["Kestrel__Endpoints__Http__Url"] = $"http://localhost:{_port}";
            foreach (var setting in settings)
                start.Environment[setting.Name] = setting.Value;
            _host = Process.Start(start);
            // The handler is attached before reading starts. A null Data marks the end of the
            // stream and is skipped.
            _host.OutputDataReceived += (_, e) => { if (e.Data != null) _output.Add(e.Data); };
            _host.BeginOutputReadLine();
            await WaitForLine("Application started");
        }

        [Fact]
        public async Task The_seeded_admin_gets_a_token_and_creates_and_lists_a_site()
        {
            await StartAsync();

            // This call is made before any Authorization header is set, so a wrong password must
            // give 401.
            var wrong = await _client.PostAsJsonAsync("api/TokenAuth/Authenticate", new { userNameOrEmailAddress = "admin", password = "wrong" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

            await SignInAsAdmin();

            var created = await _client.PostAsJsonAsync("api/services/app/WmsSites/CreateOrEdit", new { name = "North site" });
            created.EnsureSuccessStatusCode();
            // For sites, CreateOrEdit returns the new id directly as result.
            var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetInt32();

            // A MaxResultCount of 100 keeps the new site on the first page. Single then picks it
            // out by id.
            var sites = await _client.GetFromJsonAsync<JsonElement>("api/services/app/WmsSites/GetAll?MaxResultCount=100");
            var site = sites.GetProperty("result").GetProperty("items").EnumerateArray().Single(s => s.GetProperty("id").GetInt32() == id);
            Assert.Equal("North site", site.GetProperty("name").GetString());

            // ConnectionStrings__Default points the whole host, the services' own contexts included, at the test's database
            Assert.Equal("North site", UsingDbContext(db => db.Sites.IgnoreQueryFilters().Single(s => s.Id == id).Name));
        }

        [Fact]
        public async Task An_exported_file_is_downloaded_by_its_token_and_an_unknown_token_is_not_found()
        {
            await StartAsync();
            await SignInAsAdmin();

            // The export result describes a file by fileType, fileName and fileToken. The URL ends
            // with an empty fileToken so that either the real token or a random one can be
            // appended.
            var file = (await _client.GetFromJsonAsync<JsonElement>("api/services/app/WmsSites/GetSitesToExcel")).GetProperty("result");
            var url = $"File/DownloadTempFile?fileType={Uri.EscapeDataString(file.GetProperty("fileType").GetString())}&fileName={file.GetProperty("fileName").GetString()}&fileToken=";

            var download = await _client.GetAsync(url + file.GetProperty("fileToken").GetString());
            download.EnsureSuccessStatusCode();
            Assert.Equal(file.GetProperty("fileType").GetString(), download.Content.Headers.ContentType.MediaType);
            // A workbook of this kind is a ZIP container, and ZIP data starts with these two ASCII
            // bytes.
            Assert.Equal("PK", System.Text.Encoding.ASCII.GetString((await download.Content.ReadAsByteArrayAsync())[..2]));

            // A fresh GUID in "N" form (32 hex digits) matches no stored token.
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync(url + Guid.NewGuid().ToString("N"))).StatusCode);
        }

        [Fact]
        public async Task The_admin_hears_on_the_hub_that_a_report_is_done_and_downloads_its_PDF()
        {
            await StartAsync();
            var token = await SignInAsAdmin();

            // as the operator's browser connects: the bearer token in the hub's query string
            var notifications = new BlockingCollection<JsonElement>();
            await using var hub = new HubConnectionBuilder().WithUrl(new Uri(_client.BaseAddress, "signalr?access_token=" + token)).Build();
            // The handler is registered before the connection starts, so no early notification is
            // lost.
            hub.On<JsonElement>("getNotification", n => notifications.Add(n));
            await hub.StartAsync();

            var generated = await _client.PostAsJsonAsync("api/services/app/Reports/GenerateReport", new { reportType = 0, parameters = Array.Empty<object>() });
            generated.EnsureSuccessStatusCode();

            // Other notifications are skipped. Each wait allows 60 s before the assertion fails
            // the test.
            JsonElement notification;
            do
            {
                Assert.True(notifications.TryTake(out notification, TimeSpan.FromSeconds(60)), "no report-complete notification came");
            }
            while (notification.GetProperty("notification").GetProperty("notificationName").GetString() != "App.ReportCompleteMessage");
            // The Message property holds a JSON string, so it is parsed a second time.
            var report = JsonDocument.Parse(notification.GetProperty("notification").GetProperty("data").GetProperty("properties").GetProperty("Message").GetString()).RootElement;

            // the file token it carries downloads the PDF through the File controller
            var pdf = await _client.GetByteArrayAsync("File/DownloadTempFile?fileType=" + Uri.EscapeDataString(report.GetProperty("FileType").GetString()) +
                "&fileToken=" + report.GetProperty("FileToken").GetString() + "&fileName=" + Uri.EscapeDataString(report.GetProperty("FileName").GetString()));
            // A PDF file starts with these four ASCII bytes.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        }

        [Fact]
        public async Task The_admin_opens_a_door_and_the_request_leaves_for_the_comms_service_but_an_undeclared_command_is_refused()
        {
            // The 7 passed here comes back as the request's ControllerId in the last assertion.
            var doorUid = UidHelper.BuildDeviceUid(DeviceType.Door, 7, 3);
            // The door is saved before the host starts, so the control calls below find it.
            UsingDbContext(db => db.Devices.Add(new Device { DeviceUid = doorUid, Type = DeviceType.Door, Address = 3, Name = "Front door", Enabled = true, TenantId = 1 }).Context.SaveChanges());
            // a queue of the test's own on the topic the service distribution's requests go to
            using var connection = await new ConnectionFactory { HostName = "localhost" }.CreateConnectionAsync();
            using var channel = await connection.CreateChannelAsync();
            // The exchange is declared with the same name, type and durability the test expects
            // the host to use. RabbitMQ rejects a redeclaration whose properties differ.
            await channel.ExchangeDeclareAsync(RmqSettings.ExchangeName.Topic, ExchangeType.Topic, durable: true);
            // An empty name makes the broker name the queue. Exclusive and autoDelete remove the
            // queue when this connection closes.
            var queue = await channel.QueueDeclareAsync("", durable: false, exclusive: true, autoDelete: true);
            await channel.QueueBindAsync(queue.QueueName, RmqSettings.ExchangeName.Topic, "servicedistribution.request");
            var requests = new BlockingCollection<IpcMsg<DeviceActionMsg>>();
            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.ReceivedAsync += (_, ea) =>
            {
                var msg = JsonSerializer.Deserialize<IpcMsg<DeviceActionMsg>>(Encoding.UTF8.GetString(ea.Body.ToArray()));
                // Only DeviceAction messages are kept; other messages on the same routing key are
                // dropped.
                if (msg.Header.MessageType == (int)IpcMsgType.DeviceAction) requests.Add(msg);
                return Task.CompletedTask;
            };
            // Consuming starts before the host does, so no request can go out unseen.
            await channel.BasicConsumeAsync(queue.QueueName, autoAck: true, consumer: consumer);
            await StartAsync();
            await SignInAsAdmin();

            // DoorControl declares DoorClose for DoorA to DoorC, not for Door
            var refused = await _client.PostAsJsonAsync("api/services/app/DeviceControl/CommonDeviceControl", new { deviceUid = doorUid, controlCommand = ControlCommand.DoorClose });
            Assert.False(refused.IsSuccessStatusCode);
            var error = (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error");
            Assert.Equal((int)ErrorCode.PermissionDenied, error.GetProperty("code").GetInt32());

            // no comms service answers the request here (the call ends after the RPC's 30 s): the broker shows it left
            _ = _client.PostAsJsonAsync("api/services/app/DeviceControl/CommonDeviceControl", new { deviceUid = doorUid, controlCommand = ControlCommand.DoorOpen });
            Assert.True(requests.TryTake(out var request, TimeSpan.FromSeconds(20)));
            var action = Assert.Single(request.Body.Actions);
            Assert.Equal(ControlCommand.DoorOpen, action.ControlCommand);
            Assert.Equal(doorUid, action.DeviceUid);
            Assert.Equal(7, request.Body.ControllerId);
        }

        /// <summary>
        /// Signs in the seeded tenant admin and sets the token as the shared client's default
        /// Authorization, so every later call in the test carries it. The token is also returned
        /// for the hub's query string.
        /// </summary>
        private async Task<string> SignInAsAdmin()
        {
            var signIn = await _client.PostAsJsonAsync("api/TokenAuth/Authenticate", new { userNameOrEmailAddress = "admin", password = "123qwe" });
            signIn.EnsureSuccessStatusCode();
            var token = (await signIn.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetProperty("accessToken").GetString();
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return token;
        }

        /// <summary>
        /// A card programmer's link, /scp (ScpComms connects to it), reaches CardProgrammerService, which decrypts the
        /// programmer's first message with the key of the product's key resource. The source lacks that resource, so
        /// the host passes no key and no programmer gets a session: the host ends the socket.
        /// </summary>
        [Fact]
        public async Task A_card_programmer_on_scp_gets_no_session_without_the_products_key()
        {
            await StartAsync();
            var programmer = new ClientWebSocket();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await programmer.ConnectAsync(new Uri($"ws://localhost:{_port}/scp"), timeout.Token);

            // The first message is the ApiKey JSON, encrypted by CryptoHelper with a 32-byte array
            // and sent as base64 text.
            var connect = CryptoHelper.Encrypt(JsonSerializer.Serialize(new { ApiKey = "scp-key-1" }), new byte[32]);
            await programmer.SendAsync(Encoding.UTF8.GetBytes(Convert.ToBase64String(connect)), WebSocketMessageType.Text, true, timeout.Token);

            // Assert.ThrowsAsync needs exactly WebSocketException. If the host kept the socket
            // open, the 30 s timeout would raise a cancellation exception instead, and the test
            // would fail.
            await Assert.ThrowsAsync<WebSocketException>(() => programmer.ReceiveAsync(new byte[8192], timeout.Token));
        }

        [Fact]
        public async Task A_renamed_door_is_saved_and_the_host_stays_up_for_the_next_request()
        {
            await StartAsync();
            await SignInAsAdmin();
            // The controller is saved first so that its generated Id can serve as the door's
            // parentId.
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
            // For devices, CreateOrEdit wraps the id in an object under result, unlike the sites
            // call above.
            var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetProperty("id").GetInt32();
            // Sending the same id again edits the saved door instead of creating a second one.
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
            await StartAsync();
            await SignInAsAdmin();
            // Saves a department so the new card holder can refer to its Id.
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

            // The database was recreated empty, so no card holder has this Id. The body is read
            // without checking the status, and the error message must carry the Id.
            var missing = await (await _client.GetAsync("api/services/app/WmsCardHolders/GetCardHolderForEdit?Id=999999")).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Contains("999999", missing.GetProperty("error").GetProperty("message").GetString());
        }

        /// <summary>
        /// ServiceSettings:EmbeddedCommsEngine runs the comms engine in the web host (quadavanWebHostModule): the panel
        /// service gets as far as the service distribution's NotLicensed refusal (no licence is made), and the firmware
        /// store (S3Firmware settings, at the S3 stand-in) answers on its queue.
        /// </summary>
        [Fact]
        public async Task The_embedded_comms_engine_starts_the_panel_service_and_the_firmware_store()
        {
            // Lays out a firmware/firmware.json listing one TS1016 image in a temp folder, which
            // the local object store then serves.
            var folder = Directory.CreateTempSubdirectory("firmware").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "firmware"));
            File.WriteAllText(Path.Combine(folder, "firmware", "firmware.json"), JsonSerializer.Serialize(new FirmwareRepoJson
            {
                firmware_list = new List<FirmwareInfo> { new FirmwareInfo { version = "10.1.900002", firmware_type = FirmwareType.TS1016, path = "ts1016.bin" } }
            }));
            int s3Port = FreePort();
            using var store = new S3StandIn.ObjectStore(folder, s3Port);
            using var cts = new CancellationTokenSource();
            // The store runs in the background until cts is cancelled, and the using declarations
            // dispose it at the end of the test.
            _ = store.RunAsync(cts.Token);

            await StartAsync(("ServiceSettings__EmbeddedCommsEngine", "true"), ("S3Firmware__ServiceUrl", $"http://127.0.0.1:{s3Port}"));

            // StartAsync has already taken lines up to "Application started", so this wait reads
            // only output written after that.
            await WaitForLine("Panel service is not registered with the service distribution NotLicensed");
            // the host starts its firmware store after the panel service: a query sent before it listens goes unanswered
            var firmwares = await FirmwareServiceClient.GetAvailableFirmwaresAsync(FirmwareType.TS1016)
                ?? await FirmwareServiceClient.GetAvailableFirmwaresAsync(FirmwareType.TS1016);
            Assert.Equal("10.1.900002", Assert.Single(firmwares).version);
            cts.Cancel();
        }

        /// <summary>
        /// Each call opens a new context and disposes it after func returns. func must call
        /// SaveChanges itself for changes to persist.
        /// </summary>
        private static T UsingDbContext<T>(Func<quadavanDbContext, T> func)
        {
            var builder = new DbContextOptionsBuilder<quadavanDbContext>();
            quadavanDbContextConfigurer.Configure(builder, ConnectionString);
            using var db = new quadavanDbContext(builder.Options);
            return func(db);
        }

        /// <summary>
        /// Takes output lines as they come for up to 120 s, waiting 100 ms while none is there.
        /// Lines that do not match are consumed and lost, and the test fails if the text never
        /// appears.
        /// </summary>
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

        /// <summary>
        /// Binds port 0 so the OS picks a free port, reads the port, and releases it for the host
        /// or the object store.
        /// </summary>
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
            // Kills the whole process tree while the host is still running. The database is left
            // in place for the next test's constructor to drop.
            if (_host != null && !_host.HasExited) _host.Kill(entireProcessTree: true);
        }
    }
}
