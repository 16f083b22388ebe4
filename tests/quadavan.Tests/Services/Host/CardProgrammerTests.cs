/*
 * Plays the programmer's side of CardProgrammerService over an in-process websocket pair. The test
 * starts AddSocket, sends its API key encrypted and reads the configuration back as plain JSON. It
 * then answers each encrypted card command by echoing the request type and sequence number it was
 * sent. Devices and their JSON configuration are seeded into the database before connecting. The
 * cases cover a first connection and write, a reconnect with the same key, a password change after
 * a write, and an unknown key.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using quadavan.CardProgrammer;
using quadavan.Entities;
using quadavan.ServiceCore.Shared;
using quadavan.Services;
using Xunit;

namespace quadavan.Tests.Services.Host
{
    /// <summary>
    /// The card programmer: a programmer's interface connects to the CardProgrammerService singleton
    /// over a websocket with its API key, the service looks the programmer up through the data service
    /// (WmsPlusDataService on its queue), sends it its configuration and from then on sends it card
    /// commands encrypted with the session key. The test plays the programmer interface's side.
    /// </summary>
    [Collection(ServicesHostCollection.Name)]
    public class CardProgrammerTests : IDisposable
    {
        /// <summary>
        /// The same string goes to AddSocket as the session key and, as bytes, into the test's own
        /// encryption, so both sides use one key.
        /// </summary>
        private const string SessionKey = "card-programmer-session-key-0001";
        private readonly ServicesHostFixture _fixture;
        private readonly WmsPlusDataService _dataService = new(NullLogger<WmsPlusDataService>.Instance);
        /// <summary>
        /// The 32-character SessionKey fills all 32 bytes.
        /// </summary>
        private readonly byte[] _key = new byte[32];

        public CardProgrammerTests(ServicesHostFixture fixture)
        {
            _fixture = fixture;
            Array.Copy(Encoding.UTF8.GetBytes(SessionKey), _key, SessionKey.Length);
        }

        private static void AddProgrammer(string apiKey, string uid, bool enabled)
        {
            using var db = quadavanServiceDbContext.CreateDbContext();
            var device = new Device { TenantId = 1, Type = DeviceType.CardProgrammer, Identity = apiKey, DeviceUid = uid, Name = "Programmer " + uid, Enabled = enabled };
            // The device is saved first so that its generated Id exists for the DeviceConfig row
            // that refers to it.
            db.Devices.Add(device);
            db.SaveChanges();
            // ConfigData is JSON text inside the row. The service passes it on as a string, which
            // the first test parses a second time.
            db.DeviceConfigs.Add(new DeviceConfig { TenantId = 1, DeviceId = device.Id, ConfigData = JsonSerializer.Serialize(new CardProgrammerData { SecurityPassword = "4321" }) });
            db.SaveChanges();
        }

        /// <summary>Both ends of one websocket over a loopback TCP connection.</summary>
        private static async Task<(WebSocket Service, WebSocket Programmer)> SocketPairAsync()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped once the single
            // connection has been accepted.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = await listener.AcceptTcpClientAsync();
            listener.Stop();
            // CreateFromStream skips the HTTP upgrade, so the two TCP streams become websocket
            // ends directly. The accepted side acts as server and the connecting side as client.
            return (WebSocket.CreateFromStream(server.GetStream(), true, null, TimeSpan.FromSeconds(30)),
                    WebSocket.CreateFromStream(client.GetStream(), false, null, TimeSpan.FromSeconds(30)));
        }

        private async Task SendEncryptedAsync(WebSocket socket, string json)
        {
            // Each outgoing message is the encrypted JSON as base64 text in one final frame.
            var text = Convert.ToBase64String(CryptoHelper.Encrypt(json, _key));
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private static async Task<string> ReceiveAsync(WebSocket socket)
        {
            var buffer = new byte[8192];
            // A single receive of at most 8192 bytes, cancelled after 30 seconds so a missing
            // message fails the test instead of hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var result = await socket.ReceiveAsync(buffer, timeout.Token);
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }

        [Fact]
        public async Task A_programmer_connecting_with_its_key_gets_its_configuration_and_card_commands()
        {
            AddProgrammer("scp-key-1", "scp-1", enabled: true);
            var cardProgrammer = _fixture.Resolve<ICardProgrammer>();
            var (service, programmer) = await SocketPairAsync();
            var session = new TaskCompletionSource<object>();

            // AddSocket is awaited only after the key has been sent and the configuration read, so
            // it runs its exchange against the test side meanwhile.
            var adding = cardProgrammer.AddSocket(service, session, SessionKey);
            await SendEncryptedAsync(programmer, JsonSerializer.Serialize(new { ApiKey = "scp-key-1" }));
            // The configuration comes back as plain JSON, unlike the encrypted commands that
            // follow.
            var config = JsonNode.Parse(await ReceiveAsync(programmer));
            await adding;
            Assert.Equal("scp-1", config["DeviceUid"].GetValue<string>());
            Assert.Equal("4321", JsonNode.Parse(config["ConfigData"].GetValue<string>())["SecurityPassword"].GetValue<string>());

            var writing = cardProgrammer.WriteCardAsync("scp-1", 1, 300, 4660, false);
            // Commands arrive as base64 of encrypted JSON. Trailing NUL characters are trimmed
            // from the decrypted text before parsing.
            var command = JsonNode.Parse(CryptoHelper.DecryptToString(Convert.FromBase64String(await ReceiveAsync(programmer)), _key).Trim('\0'));
            Assert.Equal(300, command["SiteCode"].GetValue<int>());
            Assert.Equal(4660, command["CardNumber"].GetValue<int>());
            // The reply echoes the command's RequestType and SequenceNumber, and its ResponseCode
            // of 1 comes back as the result of WriteCardAsync.
            await SendEncryptedAsync(programmer, JsonSerializer.Serialize(new { RequestType = command["RequestType"].GetValue<int>(), SequenceNumber = command["SequenceNumber"].GetValue<int>(), ResponseCode = 1 }));

            Assert.Equal(1, await writing);
        }

        /// <summary>Connects the programmer with its key and reads its configuration.</summary>
        private async Task<WebSocket> ConnectAsync(ICardProgrammer cardProgrammer, string apiKey, TaskCompletionSource<object> session)
        {
            var (service, programmer) = await SocketPairAsync();
            var adding = cardProgrammer.AddSocket(service, session, SessionKey);
            await SendEncryptedAsync(programmer, JsonSerializer.Serialize(new { ApiKey = apiKey }));
            // The configuration is read and dropped, which lets the exchange finish.
            await ReceiveAsync(programmer);
            await adding;
            return programmer;
        }

        /// <summary>Reads the next command and answers it with the given response code.</summary>
        private async Task ReplyAsync(WebSocket programmer, int responseCode)
        {
            var command = JsonNode.Parse(CryptoHelper.DecryptToString(Convert.FromBase64String(await ReceiveAsync(programmer)), _key).Trim('\0'));
            await SendEncryptedAsync(programmer, JsonSerializer.Serialize(new { RequestType = command["RequestType"].GetValue<int>(), SequenceNumber = command["SequenceNumber"].GetValue<int>(), ResponseCode = responseCode }));
        }

        [Fact]
        public async Task A_programmer_that_reconnects_still_gets_card_commands_after_its_old_session_ends()
        {
            AddProgrammer("scp-key-2", "scp-2", enabled: true);
            var cardProgrammer = _fixture.Resolve<ICardProgrammer>();
            var firstSession = new TaskCompletionSource<object>();
            await ConnectAsync(cardProgrammer, "scp-key-2", firstSession);
            var programmer = await ConnectAsync(cardProgrammer, "scp-key-2", new TaskCompletionSource<object>());
            // The first session's task completes after the second connection with the same key, so
            // the write below is issued only once the old session has ended, and it must reach the
            // new socket.
            await firstSession.Task;
            await Task.Delay(500);

            var writing = cardProgrammer.WriteCardAsync("scp-2", 1, 300, 4660, false);
            await ReplyAsync(programmer, 1);

            Assert.Equal(1, await writing);
        }

        [Fact]
        public async Task A_changed_connection_password_after_a_card_write_gets_the_programmers_reply()
        {
            AddProgrammer("scp-key-3", "scp-3", enabled: true);
            var cardProgrammer = _fixture.Resolve<ICardProgrammer>();
            var programmer = await ConnectAsync(cardProgrammer, "scp-key-3", new TaskCompletionSource<object>());
            var writing = cardProgrammer.WriteCardAsync("scp-3", 1, 300, 4660, false);
            await ReplyAsync(programmer, 1);
            Assert.Equal(1, await writing);

            // A changed connection password goes out as a command of its own and is answered the
            // same way as a card write.
            var updating = cardProgrammer.UpdateProgrammerConnectionAsync(new ScpConnectionDto { ScpUid = "scp-3", Enabled = true, ConnectionPasswordChanged = true, ConnectionPassword = "5678" });
            await ReplyAsync(programmer, 1);

            Assert.Equal(1, await updating);
        }

        [Fact]
        public async Task An_unknown_key_gets_no_session_and_commands_find_no_programmer()
        {
            var cardProgrammer = _fixture.Resolve<ICardProgrammer>();
            var (service, programmer) = await SocketPairAsync();
            var session = new TaskCompletionSource<object>();

            var adding = cardProgrammer.AddSocket(service, session, SessionKey);
            await SendEncryptedAsync(programmer, JsonSerializer.Serialize(new { ApiKey = "no-such-key" }));
            await adding;

            // An unknown key completes the session with false.
            Assert.Equal(false, await session.Task);
            // With no programmer under that uid, the write returns 54.
            Assert.Equal(54, await cardProgrammer.WriteCardAsync("scp-unknown", 1, 300, 4660, false));
        }

        public void Dispose()
        {
        }
    }
}
