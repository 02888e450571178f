// Stand-in for the SaaS server, for running and trying the agent on this machine: the agent REST
// API under /api/v1, the ActionCable AgentChannel at /cable, and /admin calls for the person
// testing. State lives in memory. Bind it to loopback: dotnet run -- --urls http://127.0.0.1:5080
// Start option --agent MACHINE_ID:TOKEN creates one approved agent.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves the agent's server side from memory in one ASP.NET Core app: REST endpoints for
// registration, config, heartbeat, job polling and status reports, an ActionCable-style socket at
// /cable, and /admin endpoints that create jobs, approve, block and unblock agents, and push
// config or update messages. A REST call passes only with the bearer token of an approved agent,
// and gets 403 with the block code once that agent is blocked. A job made through /admin/jobs
// goes, for each subscribed unblocked agent, to the first of its connections that takes the send.
// A job not pushed stays undelivered and goes out with the next heartbeat reply or subscription,
// while pending_jobs returns every job not yet completed or failed.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseWebSockets();

var state = new State();
if (app.Configuration["agent"] is { } seeded && seeded.Split(':', 2) is [var seedId, var seedToken])
    state.Agents[seedId] = new Agent { MachineId = seedId, Token = seedToken, Approved = true };

// ── Agent REST API ───────────────────────────────────────────────────────────
var api = app.MapGroup("/api/v1/agent");

api.MapPost("/register", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    var machineId = (string?)body?["machine_id"];
    if (string.IsNullOrEmpty(machineId)) machineId = "m-" + Guid.NewGuid().ToString("N")[..8];
    var agent = state.Agents.GetOrAdd(machineId, id => new Agent { MachineId = id });
    if (agent.BlockedCode != null) return Blocked(agent);
    return Results.Json(new
    {
        agent_id = agent.Id,
        machine_id = agent.MachineId,
        status = agent.Approved ? "approved" : "pending",
        token = agent.Approved ? agent.Token : null,
    });
});

api.MapGet("/config", (HttpRequest req) => Authorized(req, _ => Results.Json(state.Config)));

api.MapPatch("/heartbeat", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    return Authorized(req, agent =>
    {
        agent.LastHeartbeat = DateTime.UtcNow;
        agent.LastHeartbeatBody = body;
        var queued = state.Jobs.Values.Where(j => !j.Delivered).OrderBy(j => j.Seq).ToList();
        queued.ForEach(j => j.Delivered = true);
        return Results.Json(new { queued_jobs = queued.Select(j => j.Payload) });
    });
});

api.MapGet("/pending_jobs", (HttpRequest req) => Authorized(req, _ =>
{
    var pending = state.Jobs.Values.Where(j => j.Status is not ("completed" or "failed")).OrderBy(j => j.Seq).ToList();
    pending.ForEach(j => j.Delivered = true);
    return Results.Json(pending.Select(j => new { action = "print_job", job_id = j.JobId, payload = j.Payload }));
}));

api.MapPatch("/print_jobs/{id}/status", async (string id, HttpRequest req) =>
{
    var body = await ReadJson(req);
    return Authorized(req, _ =>
    {
        if (!state.Jobs.TryGetValue(id, out var job)) return Results.NotFound(new { error = "unknown job" });
        job.Status = (string?)body?["status"];
        job.FiscalNumber = (string?)body?["fiscal_number"];
        job.ErrorCode = (string?)body?["error_code"];
        job.RawResponse = (string?)body?["raw_response"];
        return Results.Json(new { ok = true });
    });
});

// ── ActionCable ──────────────────────────────────────────────────────────────
const string Identifier = """{"channel":"AgentChannel"}""";

app.Map("/cable", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    var agent = state.Agents.Values.FirstOrDefault(a => a.Approved && a.Token == ctx.Request.Query["token"]);
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var conn = new Connection(ws);
    await conn.Send(new { type = "welcome" });
    using var pings = new CancellationTokenSource();
    _ = Task.Run(async () =>
    {
        while (!pings.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            await Task.Delay(3000, pings.Token);
            await conn.Send(new { type = "ping", message = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        }
    });
    try
    {
        while (await conn.Receive() is { } command)
        {
            switch ((string?)command["command"])
            {
                case "subscribe" when (string?)command["identifier"] is { } id && JsonNode.DeepEquals(JsonNode.Parse(id), JsonNode.Parse(Identifier)):
                    if (agent == null || agent.BlockedCode != null)
                    {
                        await conn.Send(new { identifier = id, type = "reject_subscription" });
                        break;
                    }
                    agent.Connections[conn] = true;
                    await conn.Send(new { identifier = id, type = "confirm_subscription" });
                    foreach (var job in state.Jobs.Values.Where(j => !j.Delivered).OrderBy(j => j.Seq)) await Push(agent, job);
                    break;
                case "subscribe":
                    await conn.Send(new { identifier = (string?)command["identifier"], type = "reject_subscription" });
                    break;
                case "message" when agent != null && agent.Connections.ContainsKey(conn):
                    var data = JsonNode.Parse((string?)command["data"] ?? "{}");
                    if ((string?)data?["action"] == "heartbeat")
                    {
                        agent.LastHeartbeat = DateTime.UtcNow;
                        agent.LastHeartbeatBody = data;
                    }
                    break;
            }
        }
    }
    catch (WebSocketException) { }
    finally
    {
        pings.Cancel();
        agent?.Connections.TryRemove(conn, out _);
    }
    return Results.Empty;
});

// ── Admin calls for the person testing ───────────────────────────────────────
app.MapPost("/admin/jobs", async (HttpRequest req) =>
{
    if (await ReadJson(req) is not JsonObject payload) return Results.BadRequest(new { error = "a JSON object is needed" });
    var seq = Interlocked.Increment(ref state.NextJob);
    var jobId = (string?)payload["job_id"] is { Length: > 0 } given ? given : seq.ToString();
    payload["job_id"] = jobId;
    // Every job the server sends carries an idempotency key, so the agent's duplicate guard holds.
    if ((string?)payload["idempotency_key"] is not { Length: > 0 }) payload["idempotency_key"] = "job-" + jobId;
    var job = new Job { JobId = jobId, Seq = seq, Payload = payload };
    state.Jobs[jobId] = job;
    var pushedTo = 0;
    foreach (var agent in state.Agents.Values.Where(a => a.BlockedCode == null && !a.Connections.IsEmpty))
        pushedTo += await Push(agent, job) ? 1 : 0;
    return Results.Json(new { job_id = jobId, pushed = pushedTo > 0 });
});

app.MapGet("/admin/jobs", () => Results.Json(state.Jobs.Values.OrderBy(j => j.Seq).Select(j => new
{
    job_id = j.JobId, document_type = (string?)j.Payload["document_type"], delivered = j.Delivered,
    status = j.Status, fiscal_number = j.FiscalNumber, error_code = j.ErrorCode, raw_response = j.RawResponse,
})));

app.MapGet("/admin/agents", () => Results.Json(state.Agents.Values.Select(a => new
{
    agent_id = a.Id, machine_id = a.MachineId, approved = a.Approved, token = a.Token, blocked = a.BlockedCode,
    subscribed = !a.Connections.IsEmpty, last_heartbeat = a.LastHeartbeat, heartbeat = a.LastHeartbeatBody,
})));

app.MapPost("/admin/agents/{machineId}/approve", (string machineId) => WithAgent(machineId, a =>
{
    a.Approved = true;
    return Results.Json(new { machine_id = a.MachineId, token = a.Token });
}));

app.MapPost("/admin/agents/{machineId}/block", async (string machineId, string? code) =>
{
    if (!state.Agents.TryGetValue(machineId, out var agent)) return Results.NotFound(new { error = "unknown agent" });
    agent.BlockedCode = string.IsNullOrEmpty(code) ? "agent_disabled" : code;
    // A blocked agent loses its cable, as the real server disconnects it.
    foreach (var conn in agent.Connections.Keys.ToList())
    {
        await conn.Send(new { type = "disconnect", reason = "unauthorized", reconnect = false });
        await conn.Close();
    }
    return Results.Json(new { machine_id = machineId, blocked = agent.BlockedCode });
});

app.MapPost("/admin/agents/{machineId}/unblock", (string machineId) => WithAgent(machineId, a =>
{
    a.BlockedCode = null;
    return Results.Json(new { machine_id = a.MachineId, blocked = (string?)null });
}));

app.MapPost("/admin/push/config_update", async () =>
{
    state.Config["config_version"] = (int.Parse((string?)state.Config["config_version"] ?? "0") + 1).ToString();
    var sent = 0;
    foreach (var agent in state.Agents.Values)
        foreach (var conn in agent.Connections.Keys.ToList())
            sent += await conn.Send(new { identifier = Identifier, message = new { action = "config_update", config = state.Config } }) ? 1 : 0;
    return Results.Json(new { sent, config_version = (string?)state.Config["config_version"] });
});

app.MapPost("/admin/push/check_update", async () =>
{
    var sent = 0;
    foreach (var agent in state.Agents.Values)
        foreach (var conn in agent.Connections.Keys.ToList())
            sent += await conn.Send(new { identifier = Identifier, message = new { action = "check_update" } }) ? 1 : 0;
    return Results.Json(new { sent });
});

app.Run();

// ── Helpers ──────────────────────────────────────────────────────────────────
async Task<bool> Push(Agent agent, Job job)
{
    foreach (var conn in agent.Connections.Keys.ToList())
    {
        if (await conn.Send(new { identifier = Identifier, message = new { action = "print_job", job_id = job.JobId, payload = job.Payload } }))
        {
            job.Delivered = true;
            return true;
        }
    }
    return false;
}

IResult Authorized(HttpRequest req, Func<Agent, IResult> handler)
{
    var header = req.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ") ? header[7..] : "";
    var agent = state.Agents.Values.FirstOrDefault(a => a.Approved && a.Token == token && token != "");
    if (agent == null) return Results.Json(new { error = "Unauthorized" }, statusCode: 401);
    return agent.BlockedCode != null ? Blocked(agent) : handler(agent);
}

IResult Blocked(Agent agent) => Results.Json(new
{
    error = agent.BlockedCode == "account_suspended" ? "Account suspended" : "Agent disabled",
    code = agent.BlockedCode,
}, statusCode: 403);

IResult WithAgent(string machineId, Func<Agent, IResult> action) =>
    state.Agents.TryGetValue(machineId, out var agent) ? action(agent) : Results.NotFound(new { error = "unknown agent" });

static async Task<JsonNode?> ReadJson(HttpRequest req)
{
    using var reader = new StreamReader(req.Body);
    var text = await reader.ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
}

class State
{
    public readonly ConcurrentDictionary<string, Agent> Agents = new();
    public readonly ConcurrentDictionary<string, Job> Jobs = new();
    public int NextJob;
    public readonly JsonObject Config = new()
    {
        ["printer_model"] = "PF550", ["com_port"] = "COM1", ["baud_rate"] = 9600,
        ["receipt_header"] = new JsonArray("Stand-in shop"),
        ["operators"] = new JsonArray(new JsonObject { ["code"] = 1, ["password"] = "1", ["till_number"] = 1 }),
        ["config_version"] = "1",
    };
}

class Agent
{
    private static int _nextId;
    public int Id { get; } = Interlocked.Increment(ref _nextId);
    public string MachineId { get; init; } = "";
    public string Token { get; init; } = "tok-" + Guid.NewGuid().ToString("N");
    public bool Approved { get; set; }
    public string? BlockedCode { get; set; }
    public DateTime? LastHeartbeat { get; set; }
    public JsonNode? LastHeartbeatBody { get; set; }
    public ConcurrentDictionary<Connection, bool> Connections { get; } = new();
}

class Job
{
    public string JobId { get; init; } = "";
    public int Seq { get; init; }
    public JsonObject Payload { get; init; } = new();
    public bool Delivered { get; set; }
    public string? Status { get; set; }
    public string? FiscalNumber { get; set; }
    public string? ErrorCode { get; set; }
    public string? RawResponse { get; set; }
}

class Connection(WebSocket ws)
{
    private readonly SemaphoreSlim _send = new(1, 1);

    public async Task<bool> Send(object message)
    {
        await _send.WaitAsync();
        try
        {
            if (ws.State != WebSocketState.Open) return false;
            await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);
            return true;
        }
        catch (WebSocketException) { return false; }
        finally { _send.Release(); }
    }

    public async Task<JsonNode?> Receive()
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, default);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonNode.Parse(Encoding.UTF8.GetString(ms.ToArray()));
    }

    public async Task Close()
    {
        try { await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized", default); }
        catch (WebSocketException) { }
    }
}
