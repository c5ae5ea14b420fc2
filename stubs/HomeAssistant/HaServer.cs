// A small working stand-in for a Home Assistant server, which cannot be had here. It holds a
// list of states and serves the parts of the REST API (/api/, /api/states,
// /api/services/<domain>/<service>) and the WebSocket API (/api/websocket) that the driver
// uses, on 127.0.0.1. Every REST call needs the bearer token.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace HomeAssistant;

public sealed class HaServer
{
    private readonly string _token;
    private readonly Action<string> _log;
    private readonly object _lock = new();
    private readonly List<string> _order = new();
    private readonly Dictionary<string, JsonObject> _states = new();
    private readonly List<Client> _streams = new();
    private WebApplication _app;

    /// <param name="statesJson">A JSON array shaped as /api/states answers.</param>
    public HaServer(string token, string statesJson, Action<string> log)
    {
        _token = token;
        _log = log ?? (_ => { });
        foreach (JsonNode s in JsonNode.Parse(statesJson).AsArray())
            Put(s["entity_id"].GetValue<string>(), s["state"].GetValue<string>(), s["attributes"]?.AsObject(), false);
    }

    public int Port { get; private set; }

    /// <summary>How many times /api/states has been read.</summary>
    public int StateReads { get; private set; }

    /// <summary>How many WebSocket clients are subscribed to state_changed.</summary>
    public int Subscribers { get { lock (_lock) return _streams.Count(s => s.SubscriptionId >= 0); } }

    /// <summary>Starts on 127.0.0.1; port 0 takes a free one.</summary>
    public async Task StartAsync(int port)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Use(Handle);
        await _app.StartAsync();
        Port = new Uri(_app.Urls.First()).Port;
    }

    /// <summary>Completes on Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() { return _app.WaitForShutdownAsync(); }

    public async Task StopAsync()
    {
        DropStreams();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>Ends every WebSocket connection, as a restarting server would.</summary>
    public void DropStreams()
    {
        lock (_lock)
        {
            foreach (Client s in _streams) s.Socket.Abort();
            _streams.Clear();
        }
    }

    public JsonObject Get(string entityId)
    {
        lock (_lock) return _states.TryGetValue(entityId, out JsonObject s) ? (JsonObject)s.DeepClone() : null;
    }

    /// <summary>Sets or creates a state, as POST /api/states/&lt;entity_id&gt; does; null attributes keep the old ones.</summary>
    public JsonObject Set(string entityId, string state, JsonObject attributes)
    {
        return Put(entityId, state, attributes, true);
    }

    /// <summary>Removes a state, as DELETE /api/states/&lt;entity_id&gt; does.</summary>
    public bool Delete(string entityId)
    {
        JsonObject old;
        lock (_lock)
        {
            if (!_states.Remove(entityId, out old)) return false;
            _order.Remove(entityId);
        }
        _log("state " + entityId + ": removed");
        Broadcast(entityId, old, null);
        return true;
    }

    private JsonObject Put(string entityId, string state, JsonObject attributes, bool announce)
    {
        JsonObject old, now;
        lock (_lock)
        {
            _states.TryGetValue(entityId, out old);
            string stamp = DateTime.UtcNow.ToString("o");
            // These state objects carry entity_id, state, attributes and the two time stamps but
            // no context object, which Home Assistant includes in every state it returns or
            // broadcasts.
            now = new JsonObject
            {
                ["entity_id"] = entityId,
                ["state"] = state,
                ["attributes"] = (attributes ?? old?["attributes"]?.AsObject() ?? new JsonObject()).DeepClone(),
                ["last_changed"] = old != null && old["state"].GetValue<string>() == state ? old["last_changed"].DeepClone() : stamp,
                ["last_updated"] = stamp
            };
            if (old == null) _order.Add(entityId);
            _states[entityId] = now;
            now = (JsonObject)now.DeepClone();
        }
        // Every announced call stamps a new last_updated and broadcasts state_changed, even when
        // state and attributes match the old ones; Home Assistant keeps the old state then and
        // fires no state_changed event.
        if (announce)
        {
            _log("state " + entityId + ": " + (old?["state"]?.GetValue<string>() ?? "(new)") + " -> " + state);
            Broadcast(entityId, old, now);
        }
        return now;
    }

    private async Task Handle(HttpContext ctx, Func<Task> next)
    {
        string path = ctx.Request.Path.Value ?? "";
        if (path == "/api/websocket" && ctx.WebSockets.IsWebSocketRequest)
        {
            await Client.Run(this, await ctx.WebSockets.AcceptWebSocketAsync());
            return;
        }
        if (ctx.Request.Headers.Authorization.ToString() != "Bearer " + _token)
        {
            await Answer(ctx, 401, new JsonObject { ["message"] = "401: Unauthorized" });
            return;
        }

        string method = ctx.Request.Method;
        string[] parts = path.Trim('/').Split('/');
        JsonNode body = null;
        if (method == "POST" && ctx.Request.ContentLength != 0)
        {
            try { body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
            catch (Exception) { await Answer(ctx, 400, new JsonObject { ["message"] = "Invalid JSON." }); return; }
        }

        if (method == "GET" && path.TrimEnd('/') == "/api")
            await Answer(ctx, 200, new JsonObject { ["message"] = "API running." });
        else if (method == "GET" && path == "/api/states")
        {
            JsonArray all = new();
            lock (_lock)
            {
                StateReads++;
                foreach (string id in _order) all.Add(_states[id].DeepClone());
            }
            await Answer(ctx, 200, all);
        }
        else if (parts.Length == 3 && parts[0] == "api" && parts[1] == "states" && method == "POST")
        {
            string state = body?["state"]?.GetValue<string>();
            if (state == null) { await Answer(ctx, 400, new JsonObject { ["message"] = "No state specified." }); return; }
            bool created = Get(parts[2]) == null;
            await Answer(ctx, created ? 201 : 200, Set(parts[2], state, body["attributes"]?.AsObject() ?? new JsonObject()));
        }
        else if (parts.Length == 3 && parts[0] == "api" && parts[1] == "states" && method == "DELETE")
        {
            bool removed = Delete(parts[2]);
            await Answer(ctx, removed ? 200 : 404, new JsonObject { ["message"] = removed ? "Entity removed." : "Entity not found." });
        }
        else if (parts.Length == 4 && parts[0] == "api" && parts[1] == "services" && method == "POST")
            await CallService(ctx, parts[2], parts[3], body as JsonObject ?? new JsonObject());
        else
            await Answer(ctx, 404, new JsonObject { ["message"] = "Not found." });
    }

    // turn_on, turn_off and toggle, for the homeassistant domain or the entity's own; light.turn_on
    // also takes brightness_pct.
    private async Task CallService(HttpContext ctx, string domain, string service, JsonObject data)
    {
        _log("service " + domain + "." + service + " " + data.ToJsonString());
        JsonNode ids = data["entity_id"];
        List<string> entityIds = ids is JsonArray a ? a.Select(n => n.GetValue<string>()).ToList()
            : ids != null ? new List<string> { ids.GetValue<string>() } : new List<string>();
        if (service != "turn_on" && service != "turn_off" && service != "toggle" || entityIds.Count == 0)
        {
            await Answer(ctx, 400, new JsonObject { ["message"] = "Service " + domain + "." + service + " not found." });
            return;
        }

        var changed = new List<(string Id, string State, JsonObject Attributes)>();
        foreach (string id in entityIds)
        {
            JsonObject s = Get(id);
            string own = id.Split('.')[0];
            if (s == null || domain != "homeassistant" && domain != own)
            {
                await Answer(ctx, 400, new JsonObject { ["message"] = "Entity " + id + " not found for " + domain + "." + service + "." });
                return;
            }
            bool on = service == "turn_on" || service == "toggle" && s["state"].GetValue<string>() != "on";
            JsonObject attrs = s["attributes"].AsObject();
            if (own == "light")
            {
                JsonNode pct = data["brightness_pct"];
                if (!on) attrs["brightness"] = null;
                else if (pct != null) attrs["brightness"] = (int)Math.Round(Math.Clamp(pct.GetValue<double>(), 0, 100) * 255 / 100);
                else if (attrs["brightness"] == null && attrs["supported_color_modes"]?.AsArray().Any(m => m.GetValue<string>() != "onoff") == true) attrs["brightness"] = 255;
            }
            changed.Add((id, on ? "on" : "off", attrs));
        }
        JsonArray result = new();
        foreach (var c in changed) result.Add(Set(c.Id, c.State, c.Attributes));
        await Answer(ctx, 200, result);
    }

    private static async Task Answer(HttpContext ctx, int status, JsonNode body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(body.ToJsonString());
    }

    private void Broadcast(string entityId, JsonObject old, JsonObject now)
    {
        Client[] streams;
        lock (_lock) streams = _streams.ToArray();
        foreach (Client s in streams)
        {
            int id = s.SubscriptionId;
            if (id < 0) continue;
            s.Send(new JsonObject
            {
                ["id"] = id,
                ["type"] = "event",
                ["event"] = new JsonObject
                {
                    ["event_type"] = "state_changed",
                    ["data"] = new JsonObject { ["entity_id"] = entityId, ["old_state"] = old?.DeepClone(), ["new_state"] = now?.DeepClone() },
                    ["origin"] = "LOCAL",
                    ["time_fired"] = DateTime.UtcNow.ToString("o")
                }
            });
        }
    }

    /// <summary>One WebSocket client: authentication, then subscribe_events.</summary>
    private sealed class Client
    {
        private readonly SemaphoreSlim _sending = new(1, 1);
        public WebSocket Socket;
        public volatile int SubscriptionId = -1;

        public static async Task Run(HaServer server, WebSocket socket)
        {
            Client s = new() { Socket = socket };
            try
            {
                s.Send(new JsonObject { ["type"] = "auth_required", ["ha_version"] = "stand-in" });
                JsonNode auth = await s.Receive();
                if (auth?["type"]?.GetValue<string>() != "auth" || auth["access_token"]?.GetValue<string>() != server._token)
                {
                    s.Send(new JsonObject { ["type"] = "auth_invalid", ["message"] = "Invalid access token or password" });
                    await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "auth_invalid", CancellationToken.None);
                    return;
                }
                s.Send(new JsonObject { ["type"] = "auth_ok", ["ha_version"] = "stand-in" });
                lock (server._lock) server._streams.Add(s);

                JsonNode msg;
                while ((msg = await s.Receive()) != null)
                {
                    // Ids are taken as sent, and a missing one is read as 0. Nothing checks that
                    // they rise, whereas Home Assistant refuses an id that is not greater than the
                    // previous one.
                    int id = msg["id"]?.GetValue<int>() ?? 0;
                    // Only subscribe_events for state_changed succeeds, and a later success
                    // replaces the client's single SubscriptionId. Home Assistant keeps each
                    // subscription apart, takes subscribe_events without event_type as all events,
                    // and runs its other commands.
                    bool ok = msg["type"]?.GetValue<string>() == "subscribe_events" && msg["event_type"]?.GetValue<string>() == "state_changed";
                    if (ok) s.SubscriptionId = id;
                    // A refused command gets success false with a null result and no error object,
                    // where Home Assistant answers an unknown command with an error holding the
                    // code unknown_command.
                    s.Send(new JsonObject { ["id"] = id, ["type"] = "result", ["success"] = ok, ["result"] = null });
                }
            }
            catch (Exception) { }
            finally
            {
                lock (server._lock) server._streams.Remove(s);
            }
        }

        public void Send(JsonObject message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message.ToJsonString());
            _sending.Wait();
            try { Socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult(); }
            catch (Exception) { }
            finally { _sending.Release(); }
        }

        private async Task<JsonNode> Receive()
        {
            var buffer = new byte[8192];
            using var whole = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r = await Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                whole.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) return JsonNode.Parse(whole.ToArray());
            }
        }
    }
}
