using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MellaDex.Models;
using MellaDex.Printer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MellaDex.Communication;

/// <summary>
/// ActionCable client for the server's AgentChannel over a WebSocket: receives pushed print jobs,
/// config updates and update checks, and performs the heartbeat action.
/// </summary>
public class ActionCableClient
{
    private static readonly string Identifier = JsonSerializer.Serialize(new { channel = "AgentChannel" });

    private readonly ILogger<ActionCableClient> _logger;
    private readonly AgentConfig _config;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _ws;
    private CancellationTokenSource _loopCts = new();

    public ActionCableClient(ILogger<ActionCableClient> logger, IOptions<AgentConfig> config)
    {
        _logger = logger;
        _config = config.Value;
    }

    /// <summary>Wait before reconnecting after the socket dropped.</summary>
    internal TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>True while the socket is open and the AgentChannel subscription is confirmed.</summary>
    public bool IsConnected { get; private set; }

    public event Action<PrintJobMessage>? OnPrintJobReceived;
    public event Action? OnConnected;
    public event Action<ServerAgentConfig>? OnConfigUpdate;
    public event Action? OnCheckUpdate;

    /// <summary>
    /// Opens the socket and subscribes. A connection and receive loop from an earlier call are
    /// replaced, not kept beside the new one.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        var previous = _loopCts;
        _loopCts = new CancellationTokenSource();
        previous.Cancel();
        await OpenAsync(ct);
    }

    /// <summary>
    /// Handles incoming messages until cancelled or replaced by another ConnectAsync; a dropped
    /// socket is reopened after <see cref="ReconnectDelay"/>.
    /// </summary>
    public async Task ReceiveLoopAsync(CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _loopCts.Token);
        var token = linked.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var text = await ReceiveTextAsync(_ws!, token)
                    ?? throw new WebSocketException("Socket closed by the server");
                Dispatch(text);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                _logger.LogWarning("ActionCable connection lost ({Message}); reconnecting in {Delay}",
                    ex.Message, ReconnectDelay);
                try
                {
                    await Task.Delay(ReconnectDelay, token);
                    await OpenAsync(token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (InvalidOperationException rex) when (rex.Message.Contains("rejected")) { throw; }
                catch (Exception rex) { _logger.LogWarning("ActionCable reconnect failed: {Message}", rex.Message); }
            }
        }
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>Performs the channel's heartbeat action with the fields of the REST heartbeat.</summary>
    public async Task SendHeartbeatAsync(PrinterStatus? printerStatus, CancellationToken ct)
    {
        var data = JsonSerializer.SerializeToNode(ApiClient.BuildHeartbeat(_config, printerStatus), JsonOpts.Default)!.AsObject();
        data["action"] = "heartbeat";
        await SendAsync(new { command = "message", identifier = Identifier, data = data.ToJsonString() }, ct);
    }

    public async Task DisconnectAsync()
    {
        _loopCts.Cancel();
        IsConnected = false;
        var ws = _ws;
        if (ws is { State: WebSocketState.Open })
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "agent stopping", timeout.Token); }
            catch (Exception ex) { _logger.LogDebug(ex, "ActionCable close failed"); }
        }
        ws?.Dispose();
    }

    private async Task OpenAsync(CancellationToken ct)
    {
        IsConnected = false;
        _ws?.Abort();
        _ws?.Dispose();

        var ws = new ClientWebSocket();
        _ws = ws;
        ws.Options.SetRequestHeader("Origin", OriginOf(_config.SaasUrl));

        _logger.LogInformation("ActionCable connecting to {Url}", _config.SaasUrl.TrimEnd('/'));
        await ws.ConnectAsync(TokenUri(_config), ct);

        await WaitForTypeAsync(ws, "welcome", ct);
        await SendAsync(new { command = "subscribe", identifier = Identifier }, ct);
        if (await WaitForTypeAsync(ws, "confirm_subscription", ct) == "reject_subscription")
            throw new InvalidOperationException("ActionCable subscription to AgentChannel rejected");

        IsConnected = true;
        _logger.LogInformation("ActionCable subscribed to AgentChannel");
        OnConnected?.Invoke();
    }

    /// <summary>The cable URL with the agent's token in its query string.</summary>
    public static Uri TokenUri(AgentConfig config)
    {
        var saasUrl = config.SaasUrl.TrimEnd('/');
        var sep = saasUrl.Contains('?') ? "&" : "?";
        return new Uri($"{saasUrl}{sep}token={Uri.EscapeDataString(config.Token)}");
    }

    /// <summary>Rails' request-forgery check wants the HTTP form of the cable's origin: wss:// → https://.</summary>
    public static string OriginOf(string saasUrl)
    {
        var uri = new Uri(saasUrl);
        return $"{(uri.Scheme == "wss" ? "https" : "http")}://{uri.Host}";
    }

    /// <summary>Reads until a message of the wanted type (or a rejection) and returns its type.</summary>
    private async Task<string> WaitForTypeAsync(ClientWebSocket ws, string wanted, CancellationToken ct)
    {
        while (true)
        {
            var text = await ReceiveTextAsync(ws, ct)
                ?? throw new WebSocketException($"Socket closed while waiting for {wanted}");
            using var doc = JsonDocument.Parse(text);
            var type = doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
            if (type == wanted || type == "reject_subscription") return type;
        }
    }

    private void Dispatch(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object)
            return; // ping, welcome, confirmations

        var msg = message.Deserialize<CableMessagePayload>(JsonOpts.Default);
        switch (msg?.Action)
        {
            case "print_job" when msg.Payload.HasValue:
                var job = msg.Payload.Value.Deserialize<PrintJobMessage>(JsonOpts.Default);
                if (job != null) OnPrintJobReceived?.Invoke(job);
                break;
            case "config_update" when msg.Config != null:
                OnConfigUpdate?.Invoke(msg.Config);
                break;
            case "check_update":
                OnCheckUpdate?.Invoke();
                break;
            default:
                _logger.LogDebug("ActionCable: ignored message {Text}", text);
                break;
        }
    }

    private async Task SendAsync(object command, CancellationToken ct)
    {
        var ws = _ws ?? throw new InvalidOperationException("ActionCable is not connected");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(command);
        await _sendLock.WaitAsync(ct);
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
        finally { _sendLock.Release(); }
    }

    /// <summary>One whole text message, or null when the server closed the socket.</summary>
    private static async Task<string?> ReceiveTextAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
