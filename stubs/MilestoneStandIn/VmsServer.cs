// Stand-in for the Milestone XProtect video management server, answering what
// MilestoneVideoIntegration calls: the IDP password-grant token endpoint, the REST API under
// /API/rest/v1 (cameras with their streams and settings, alarm states, alarms by state level, alarm
// PATCH) and the events WebSocket /API/ws/events/v1 (startSession, addSubscription, then the camera
// communication events of subscribed types). API calls need the bearer token the token endpoint gave.
// Alarms and camera communication changes are made by the host (RaiseAlarm, SetCameraOnline), as the
// real server's devices would make them.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MilestoneStandIn;

public sealed class VmsServer : IDisposable
{
    // Event type ids of the camera communication events (XProtect system event definitions).
    public const string CommunicationError = "a334af1c-4b4b-4957-9e5f-ab8ca07feab6";
    public const string CommunicationStarted = "dd3e6464-7dc0-405a-a92f-6150587563e8";

    private static readonly (int Level, string Name)[] AlarmStateLevels = { (1, "New"), (4, "In progress"), (9, "On hold"), (11, "Closed") };

    private readonly HttpListener _listener = new();
    private readonly string _user, _password;
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly ConcurrentDictionary<string, string> _cameras = new();
    private readonly ConcurrentDictionary<string, Alarm> _alarms = new();
    private readonly Dictionary<int, string> _stateIds = new();
    private readonly ConcurrentDictionary<Subscriber, bool> _subscribers = new();

    private sealed class Alarm
    {
        public string Id, CameraId, Name, Message;
        public DateTime Time;
        public int Level;
    }

    private sealed class Subscriber
    {
        public WebSocket Socket;
        public HashSet<string> EventTypes = new(StringComparer.OrdinalIgnoreCase);
        public readonly SemaphoreSlim SendLock = new(1, 1);
    }

    public VmsServer(int port, string user, string password)
    {
        _user = user;
        _password = password;
        foreach (var (level, _) in AlarmStateLevels) _stateIds[level] = Guid.NewGuid().ToString();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
    }

    public void AddCamera(string id, string name) => _cameras[id] = name;

    /// <summary>A camera raises an alarm (state New); returns its id.</summary>
    public string RaiseAlarm(string cameraId, string name, string message)
    {
        var alarm = new Alarm { Id = Guid.NewGuid().ToString(), CameraId = cameraId, Name = name, Message = message, Time = DateTime.UtcNow, Level = 1 };
        _alarms[alarm.Id] = alarm;
        return alarm.Id;
    }

    /// <summary>Levels of the camera's alarms (11 once closed).</summary>
    public IReadOnlyList<int> AlarmLevels(string cameraId) => _alarms.Values.Where(a => a.CameraId == cameraId).Select(a => a.Level).ToList();

    /// <summary>A camera's communication stops or starts: subscribers of that event type get it.</summary>
    public async Task SetCameraOnline(string cameraId, bool online)
    {
        var type = online ? CommunicationStarted : CommunicationError;
        var message = new JsonObject
        {
            ["events"] = new JsonArray(new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["type"] = type,
                ["source"] = "cameras/" + cameraId,
                ["time"] = DateTime.UtcNow.ToString("o")
            })
        }.ToJsonString();
        foreach (var subscriber in _subscribers.Keys.Where(s => s.EventTypes.Contains(type)))
            await SendAsync(subscriber, message);
    }

    public int SubscriberCount => _subscribers.Keys.Count(s => s.EventTypes.Count > 0);

    public async Task RunAsync(CancellationToken token)
    {
        using var registration = token.Register(() => _listener.Stop());
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (token.IsCancellationRequested || !_listener.IsListening) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath;
        try
        {
            if (path.Equals("/IDP/connect/token", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
            {
                await TokenAsync(context);
                return;
            }
            if (!Authorised(request))
            {
                await ReplyAsync(context, 401, new JsonObject { ["error"] = "unauthorized" });
                return;
            }
            if (path.Equals("/API/ws/events/v1", StringComparison.OrdinalIgnoreCase) && request.IsWebSocketRequest)
            {
                await EventsSocketAsync(context);
                return;
            }
            const string api = "/API/rest/v1/";
            if (!path.StartsWith(api, StringComparison.OrdinalIgnoreCase))
            {
                await ReplyAsync(context, 404, new JsonObject { ["error"] = "not found" });
                return;
            }
            var resource = path.Substring(api.Length);
            if (resource == "cameras" && request.HttpMethod == "GET") await ReplyAsync(context, 200, Cameras());
            else if (resource == "alarmStates" && request.HttpMethod == "GET") await ReplyAsync(context, 200, AlarmStates());
            else if (resource == "alarms" && request.HttpMethod == "GET") await ReplyAsync(context, 200, Alarms(request.QueryString["state.level"]));
            else if (resource.StartsWith("alarms/") && request.HttpMethod == "PATCH") await PatchAlarmAsync(context, resource.Substring("alarms/".Length));
            else await ReplyAsync(context, 404, new JsonObject { ["error"] = "not found" });
        }
        catch (Exception ex)
        {
            try { await ReplyAsync(context, 500, new JsonObject { ["error"] = ex.Message }); } catch { }
        }
    }

    private async Task TokenAsync(HttpListenerContext context)
    {
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
        var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
        if (form.GetValueOrDefault("grant_type") != "password" || form.GetValueOrDefault("username") != _user || form.GetValueOrDefault("password") != _password)
        {
            await ReplyAsync(context, 400, new JsonObject { ["error"] = "invalid_grant" });
            return;
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _tokens[token] = true;
        // Every token stays valid for as long as this server runs, whatever expires_in says,
        // unlike a real identity provider, which stops accepting a token once its lifetime has
        // passed.
        await ReplyAsync(context, 200, new JsonObject { ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "Bearer" });
    }

    private bool Authorised(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"];
        return header != null && header.StartsWith("Bearer ") && _tokens.ContainsKey(header.Substring("Bearer ".Length));
    }

    /// <summary>
    /// Every camera gets the same single stream and the same fixed settings (1920x1080, 25 FPS),
    /// unlike a real server, which reports each device's own streams and configuration.
    /// </summary>
    private JsonObject Cameras() => new()
    {
        ["array"] = new JsonArray(_cameras.Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c.Key,
            ["name"] = c.Value,
            ["displayName"] = c.Value,
            ["streams"] = new JsonArray(new JsonObject
            {
                ["stream"] = new JsonArray(new JsonObject
                {
                    ["streamReferenceId"] = c.Key + "-stream-1",
                    ["name"] = "Video stream 1",
                    ["displayName"] = "Video stream 1",
                    ["liveDefault"] = true,
                    ["defaultPlayback"] = true,
                    ["liveMode"] = "Always"
                })
            }),
            ["settings"] = new JsonArray(new JsonObject
            {
                ["stream"] = new JsonArray(new JsonObject
                {
                    ["streamReferenceId"] = c.Key + "-stream-1",
                    ["resolution"] = "1920x1080",
                    ["FPS"] = "25"
                })
            })
        }).ToArray())
    };

    private JsonObject AlarmStates() => new()
    {
        ["array"] = new JsonArray(AlarmStateLevels.Select(s => (JsonNode)new JsonObject
        {
            ["id"] = _stateIds[s.Level], ["level"] = s.Level, ["name"] = s.Name
        }).ToArray())
    };

    // state.level=oneOf:(1,4,9)
    private JsonObject Alarms(string levelFilter)
    {
        var levels = new HashSet<int>();
        if (!string.IsNullOrEmpty(levelFilter))
        {
            var list = levelFilter.Replace("oneOf:", "").Trim('(', ')');
            foreach (var l in list.Split(',', StringSplitOptions.RemoveEmptyEntries)) levels.Add(int.Parse(l));
        }
        return new JsonObject
        {
            ["array"] = new JsonArray(_alarms.Values.Where(a => levels.Count == 0 || levels.Contains(a.Level)).Select(a => (JsonNode)new JsonObject
            {
                ["id"] = a.Id,
                ["cameraId"] = a.CameraId,
                ["source"] = "cameras/" + a.CameraId,
                ["name"] = a.Name,
                ["message"] = a.Message,
                ["time"] = a.Time.ToString("o"),
                ["state"] = new JsonObject { ["id"] = _stateIds[a.Level], ["level"] = a.Level, ["name"] = AlarmStateLevels.First(s => s.Level == a.Level).Name }
            }).ToArray())
        };
    }

    private async Task PatchAlarmAsync(HttpListenerContext context, string alarmId)
    {
        if (!_alarms.TryGetValue(alarmId, out var alarm))
        {
            await ReplyAsync(context, 404, new JsonObject { ["error"] = "no such alarm" });
            return;
        }
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
        var patch = JsonNode.Parse(body)?.AsObject();
        var stateId = patch?["state"]?.GetValue<string>();
        if (stateId != null)
        {
            var level = _stateIds.FirstOrDefault(s => s.Value == stateId);
            if (level.Value == null)
            {
                await ReplyAsync(context, 400, new JsonObject { ["error"] = "unknown state" });
                return;
            }
            alarm.Level = level.Key;
        }
        await ReplyAsync(context, 200, new JsonObject { ["data"] = new JsonObject { ["id"] = alarm.Id } });
    }

    private async Task EventsSocketAsync(HttpListenerContext context)
    {
        var wsContext = await context.AcceptWebSocketAsync(null);
        var subscriber = new Subscriber { Socket = wsContext.WebSocket };
        _subscribers[subscriber] = true;
        var buffer = new byte[65536];
        try
        {
            while (subscriber.Socket.State == WebSocketState.Open)
            {
                var result = await subscriber.Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                var command = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count))?.AsObject();
                var name = command?["command"]?.GetValue<string>();
                var commandId = command?["commandId"]?.GetValue<int>() ?? 0;
                if (name == "startSession")
                {
                    await SendAsync(subscriber, new JsonObject { ["commandId"] = commandId, ["status"] = 201, ["sessionId"] = Guid.NewGuid().ToString() }.ToJsonString());
                }
                else if (name == "addSubscription")
                {
                    foreach (var filter in command["filters"]?.AsArray() ?? new JsonArray())
                        foreach (var type in filter?["eventTypes"]?.AsArray() ?? new JsonArray())
                            subscriber.EventTypes.Add(type.GetValue<string>());
                    await SendAsync(subscriber, new JsonObject { ["commandId"] = commandId, ["status"] = 201, ["subscriptionId"] = Guid.NewGuid().ToString() }.ToJsonString());
                }
                else
                {
                    await SendAsync(subscriber, new JsonObject { ["commandId"] = commandId, ["status"] = 400, ["error"] = "unknown command" }.ToJsonString());
                }
            }
        }
        catch (WebSocketException) { }
        finally { _subscribers.TryRemove(subscriber, out _); }
    }

    private static async Task SendAsync(Subscriber subscriber, string message)
    {
        await subscriber.SendLock.WaitAsync();
        try { await subscriber.Socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { subscriber.SendLock.Release(); }
    }

    private static async Task ReplyAsync(HttpListenerContext context, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
