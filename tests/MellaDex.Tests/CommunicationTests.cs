/*
 * Tests the agent's link to the server. It checks how the REST client turns 403 and 401 answers
 * into exceptions and how the block gate reports changes. It covers first-run registration, which
 * polls until approval and saves the token, and the update check outside an install. It also runs
 * the ActionCable client against a loopback WebSocket server whose script plays the server side
 * for each accepted socket.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using MellaDex.Communication;
using MellaDex.Models;
using MellaDex.Services;
using MellaDex.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace MellaDex.Tests;

[Collection("settings")]
public class CommunicationTests
{
    [Fact]
    public async Task Forbidden_BecomesAgentBlocked_WithTheServerCode()
    {
        using var rig = new Rig();
        // The 403 body carries the code and message that the exception must expose.
        rig.Http.Respond = (_, _) => StubHttp.Json("""{"error":"Account suspended","code":"account_suspended"}""", HttpStatusCode.Forbidden);
        var ex = await Assert.ThrowsAsync<AgentBlockedException>(() => rig.Api.SendHeartbeatAsync(null, default));
        Assert.Equal(("account_suspended", "Account suspended"), (ex.Code, ex.Message));
        // Known codes map to their reason; any other code falls back to AgentDisabled.
        Assert.Equal(BlockReason.AccountSuspended, AgentGate.FromCode(ex.Code));
        Assert.Equal(BlockReason.AgentDisabled, AgentGate.FromCode("anything"));

        // A 401 is not a block: it surfaces as a plain HttpRequestException.
        rig.Http.Respond = (_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized);
        await Assert.ThrowsAsync<HttpRequestException>(() => rig.Api.GetPendingJobsAsync(default));
    }

    [Fact]
    public void Gate_ReportsOnlyTheChangeIntoAndOutOfBlocked()
    {
        var gate = new AgentGate();
        // Block and Clear return true only on a change of state: clearing an open gate or blocking
        // a blocked one gives false, though the second Block still replaces the reason.
        Assert.False(gate.Clear());
        Assert.True(gate.Block(BlockReason.AgentDisabled));
        Assert.False(gate.Block(BlockReason.AccountSuspended));
        Assert.Equal(BlockReason.AccountSuspended, gate.Reason);
        Assert.True(gate.Clear());
        Assert.False(gate.IsBlocked);
    }

    [Fact]
    public async Task FirstRun_KeepsTheAssignedMachineId_WaitsForTheToken_AndUsesItAtOnce()
    {
        using var rig = new Rig();
        rig.Config.Token = "";
        rig.Config.MachineId = "";
        // The file holds keys unrelated to registration, which are checked below to survive the
        // token being written.
        File.WriteAllText(AppPaths.SettingsPath, """{"Agent":{"ComPort":"/dev/pts/9"},"Retry":{"MaxAttempts":5}}""");
        var polls = 0;
        // The first register poll answers pending and the second approved with a token, both
        // assigning machine id srv-1; every other path gets an empty job list.
        rig.Http.Respond = (req, body) => req.RequestUri!.AbsolutePath.EndsWith("register")
            ? StubHttp.Json(++polls < 2
                ? """{"agent_id":7,"machine_id":"srv-1","status":"pending"}"""
                : """{"agent_id":7,"machine_id":"srv-1","status":"approved","token":"new-token"}""")
            : StubHttp.Json("[]");
        var firstRun = new FirstRunService(NullLogger<FirstRunService>.Instance, Options.Create(rig.Config), rig.Api)
            { PollInterval = TimeSpan.FromMilliseconds(10) };

        // An empty token and machine id mean registration is needed.
        Assert.True(firstRun.NeedsRegistration);
        await firstRun.RegisterAndWaitForApprovalAsync(default);
        await rig.Api.GetPendingJobsAsync(default);

        // Requests[1] is the second register poll, which must send back the server-assigned id
        // rather than the empty one.
        Assert.Contains("\"machine_id\":\"srv-1\"", rig.Http.Requests[1].Body);
        var last = rig.Http.Requests.Last().Request;
        // The first request after approval already uses the new token and machine id, with no
        // restart.
        Assert.Equal("Bearer new-token", last.Headers.GetValues("Authorization").Single());
        Assert.Equal("srv-1", last.Headers.GetValues("X-Machine-Id").Single());
        // The token is saved into the settings file without losing ComPort or the Retry section.
        var saved = JsonDocument.Parse(File.ReadAllText(AppPaths.SettingsPath)).RootElement;
        Assert.Equal("new-token", saved.GetProperty("Agent").GetProperty("Token").GetString());
        Assert.Equal("/dev/pts/9", saved.GetProperty("Agent").GetProperty("ComPort").GetString());
        Assert.Equal(5, saved.GetProperty("Retry").GetProperty("MaxAttempts").GetInt32());
        Assert.False(firstRun.NeedsRegistration);
    }

    [Fact]
    public async Task UpdateCheck_OnAnAppThatIsNotInstalled_DoesNothing()
    {
        // A default config in a test run is not an installed app, so the call must just return
        // without throwing.
        var update = new VelopackUpdateService(NullLogger<VelopackUpdateService>.Instance, Options.Create(new AgentConfig()));
        await update.CheckAndApplyAsync(default);
    }

    /// <summary>A loopback ActionCable server: runs the script for each accepted socket.</summary>
    private sealed class CableServer : LoopbackServer
    {
        public List<string> Received { get; } = new();
        public List<string> Queries { get; } = new();

        public CableServer(Func<WebSocket, CableServer, Task> script) : base("cable")
        {
            Handle = async ctx =>
            {
                // Each connection records its query string and Origin header, joined by a space,
                // for the asserts on how the client connects.
                lock (Queries) Queries.Add(ctx.Request.Url!.Query + " " + ctx.Request.Headers["Origin"]);
                var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                // The script runs on its own task so the handler returns while the socket stays
                // open.
                _ = Task.Run(() => script(ws, this));
            };
        }

        public static Task Send(WebSocket ws, object msg) =>
            ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(msg), WebSocketMessageType.Text, true, default);

        /// <summary>
        /// Reads the text of a single ReceiveAsync of up to 8192 bytes and records it in order of
        /// arrival.
        /// </summary>
        public async Task<string> Receive(WebSocket ws)
        {
            var buf = new byte[8192];
            var r = await ws.ReceiveAsync(buf, default);
            var text = Encoding.UTF8.GetString(buf, 0, r.Count);
            lock (Received) Received.Add(text);
            return text;
        }
    }

    /// <summary>
    /// Turns the loopback http URL into a ws URL. The token holds a space so the tests can check it
    /// is escaped in the query, and the 50 ms reconnect delay keeps the reconnect test quick.
    /// </summary>
    private static ActionCableClient Client(string url) => new(NullLogger<ActionCableClient>.Instance,
        Options.Create(new AgentConfig { SaasUrl = url.Replace("http", "ws").TrimEnd('/'), Token = "t k", MachineId = "m-1" }))
        { ReconnectDelay = TimeSpan.FromMilliseconds(50) };

    private const string Identifier = """{"channel":"AgentChannel"}""";

    [Fact]
    public async Task Cable_SubscribesReceivesAJobAndSendsTheHeartbeat_ThenReconnectsWhenDropped()
    {
        var connections = 0;
        // Every connection gets welcome, waits for the subscribe, then gets a ping before the
        // confirmation, which the client must pass over. Only the first connection goes on to push
        // a job and an update check, wait for the heartbeat and close, which must make the client
        // reconnect.
        using var server = new CableServer(async (ws, s) =>
        {
            var n = Interlocked.Increment(ref connections);
            await CableServer.Send(ws, new { type = "welcome" });
            await s.Receive(ws);
            await CableServer.Send(ws, new { type = "ping", message = 1 });
            await CableServer.Send(ws, new { identifier = Identifier, type = "confirm_subscription" });
            if (n > 1) return;
            await CableServer.Send(ws, new { identifier = Identifier, message = new { action = "print_job", job_id = "j-9",
                payload = new { job_id = "j-9", document_type = "x_report" } } });
            await CableServer.Send(ws, new { identifier = Identifier, message = new { action = "check_update" } });
            await s.Receive(ws);
            await ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "going away", default);
        });
        var client = Client(server.Url);
        var jobs = new List<string>();
        var connected = 0;
        var checks = 0;
        client.OnPrintJobReceived += j => jobs.Add(j.JobId + "/" + j.DocumentType);
        client.OnConnected += () => Interlocked.Increment(ref connected);
        client.OnCheckUpdate += () => checks++;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        await client.ConnectAsync(cts.Token);
        Assert.True(client.IsConnected);
        // The receive loop runs in the background while the heartbeat goes out over the same
        // socket.
        var loop = client.ReceiveLoopAsync(cts.Token);
        await client.SendHeartbeatAsync(null, cts.Token);
        while (connected < 2) await Task.Delay(20, cts.Token);
        await client.DisconnectAsync();
        await loop;

        // The job was pushed only on the first connection, so it arrives once.
        Assert.Equal(["j-9/x_report"], jobs);
        Assert.Equal(1, checks);
        Assert.Equal("?token=t%20k http://127.0.0.1", server.Queries[0]);
        var subscribe = JsonDocument.Parse(server.Received[0]).RootElement;
        Assert.Equal(("subscribe", Identifier), (subscribe.GetProperty("command").GetString(), subscribe.GetProperty("identifier").GetString()));
        // Received[0] and Received[1] come from the first connection; the heartbeat is a JSON
        // string inside the data field, so it is parsed twice.
        var heartbeat = JsonDocument.Parse(JsonDocument.Parse(server.Received[1]).RootElement.GetProperty("data").GetString()!).RootElement;
        // has_paper is true although no printer status was passed.
        Assert.Equal(("heartbeat", "m-1", true), (heartbeat.GetProperty("action").GetString(),
            heartbeat.GetProperty("machine_id").GetString(), heartbeat.GetProperty("has_paper").GetBoolean()));
    }

    [Fact]
    public async Task Cable_RejectedSubscription_Throws()
    {
        using var server = new CableServer(async (ws, s) =>
        {
            await CableServer.Send(ws, new { type = "welcome" });
            await s.Receive(ws);
            // The server rejects the subscription instead of confirming it.
            await CableServer.Send(ws, new { identifier = Identifier, type = "reject_subscription" });
        });
        var client = Client(server.Url);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync(default));
        Assert.Contains("rejected", ex.Message);
        Assert.False(client.IsConnected);
    }
}
