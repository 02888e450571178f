/*
 * Wraps one HttpClient for the agent's calls to the API server, together with the JSON types those
 * calls exchange. The constructor sets the base address and the Authorization and X-Machine-Id
 * headers from AgentConfig, and UseIdentity replaces them while the agent runs. Each call sends or
 * fetches JSON with JsonOpts.Default and hands the response to EnsureAllowedAsync before reading
 * the body. EnsureAllowedAsync turns a 403 into AgentBlockedException and other failures into
 * exceptions. ReportResultAsync funnels into UpdateJobStatusAsync, and BuildHeartbeat is static so
 * a heartbeat body can be built without an instance.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MellaDex.Models;
using MellaDex.Printer;

namespace MellaDex.Communication;

/// <summary>
/// HTTP client for communicating with the API server.
/// </summary>
public class ApiClient
{
    private readonly ILogger<ApiClient> _logger;
    /// <summary>
    /// Read on every call for MachineId and written by UseIdentity, so an identity change reaches
    /// later requests and heartbeats.
    /// </summary>
    private readonly AgentConfig _agentConfig;
    private readonly HttpClient _http;

    public ApiClient(
        ILogger<ApiClient> logger,
        IOptions<AgentConfig> agentConfig,
        HttpClient httpClient)
    {
        _logger = logger;
        _agentConfig = agentConfig.Value;
        _http = httpClient;

        // Configure base URL and auth headers
        _http.BaseAddress = new Uri(_agentConfig.ApiUrl.TrimEnd('/') + "/");
        _http.DefaultRequestHeaders.Add("Authorization", $"Bearer {_agentConfig.Token}");
        _http.DefaultRequestHeaders.Add("X-Machine-Id", _agentConfig.MachineId);
    }

    /// <summary>
    /// Puts a new identity into the shared AgentConfig and into the default headers, so the running
    /// agent's API calls and cable use it without a restart.
    /// </summary>
    internal void UseIdentity(string machineId, string token)
    {
        // The config is written as well as the headers because RegisterAsync and BuildHeartbeat
        // take the machine id from the config, not from the headers.
        _agentConfig.MachineId = machineId;
        _agentConfig.Token = token;
        // Remove comes before Add because Authorization takes a single value, so a second Add
        // would throw. Without it, X-Machine-Id would also carry both the old and the new id.
        _http.DefaultRequestHeaders.Remove("Authorization");
        _http.DefaultRequestHeaders.Remove("X-Machine-Id");
        _http.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
        _http.DefaultRequestHeaders.Add("X-Machine-Id", machineId);
    }

    /// <summary>
    /// Register the agent with the server by its machine id.
    /// </summary>
    public async Task<RegisterResponse> RegisterAsync(CancellationToken ct)
    {
        _logger.LogInformation("Registering agent with machine_id={MachineId}", _agentConfig.MachineId);

        // The anonymous member is named machine_id to match the server's field name.
        var payload = new { machine_id = _agentConfig.MachineId };

        var response = await _http.PostAsJsonAsync("agent/register", payload, JsonOpts.Default, ct);
        // The status is checked before the body is read. A 403 comes out as AgentBlockedException
        // and any other non-2xx code as an exception, never as a half-filled result.
        await EnsureAllowedAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<RegisterResponse>(JsonOpts.Default, ct);
        _logger.LogInformation("Registered as agent_id={AgentId}", result?.AgentId);
        // A body of JSON null deserializes to null, which is logged above and then rejected here.
        return result ?? throw new InvalidOperationException("Empty register response");
    }

    /// <summary>
    /// Fetch agent config from server.
    /// </summary>
    public async Task<ServerAgentConfig> GetConfigAsync(CancellationToken ct)
    {
        _logger.LogDebug("Fetching agent config");

        var response = await _http.GetAsync("agent/config", ct);
        await EnsureAllowedAsync(response, ct);

        return await response.Content.ReadFromJsonAsync<ServerAgentConfig>(JsonOpts.Default, ct)
            ?? throw new InvalidOperationException("Empty config response");
    }

    /// <summary>
    /// Send heartbeat with printer status. Server returns any queued jobs.
    /// </summary>
    public async Task<HeartbeatResponse> SendHeartbeatAsync(PrinterStatus? printerStatus, CancellationToken ct)
    {
        _logger.LogDebug("Sending heartbeat");

        // Built from the live config each time, so a machine id set by UseIdentity is used on the
        // next beat.
        var payload = BuildHeartbeat(_agentConfig, printerStatus);

        var response = await _http.PatchAsJsonAsync("agent/heartbeat", payload, JsonOpts.Default, ct);
        await EnsureAllowedAsync(response, ct);

        var result = await response.Content.ReadFromJsonAsync<HeartbeatResponse>(JsonOpts.Default, ct);

        var jobCount = result?.QueuedJobs.Count ?? 0;
        if (jobCount > 0)
        {
            _logger.LogInformation("Heartbeat returned {Count} queued jobs", jobCount);
        }

        // A JSON null body falls back to an empty response whose QueuedJobs is an empty list, so
        // callers can loop over it directly.
        return result ?? new HeartbeatResponse();
    }

    /// <summary>
    /// The heartbeat fields, shared by the REST call and the cable's heartbeat action.
    /// </summary>
    internal static HeartbeatPayload BuildHeartbeat(AgentConfig agentConfig, PrinterStatus? printerStatus)
    {
        // Status is always "online", and Timestamp is taken in UTC when the object is created.
        // With no printer status, the printer flags keep their defaults: not connected, has paper,
        // not fiscalized, and no error, open receipt or low paper.
        var payload = new HeartbeatPayload
        {
            MachineId = agentConfig.MachineId,
            Status = "online",
            AgentVersion = AppVersion.Current
        };

        // Populate printer fields from real status if available
        if (printerStatus != null)
        {
            // Any non-null status counts as a connected printer, and HasError is taken from
            // HasFatalError alone.
            payload.PrinterConnected = true;
            payload.ReceiptOpen = printerStatus.IsReceiptOpen;
            payload.PaperLow = printerStatus.IsPaperLow;
            payload.HasPaper = printerStatus.HasPaper;
            payload.IsFiscalized = printerStatus.IsFiscalized;
            payload.HasError = printerStatus.HasFatalError;
        }
        return payload;
    }

    /// <summary>
    /// Update job status on server.
    /// </summary>
    public async Task UpdateJobStatusAsync(JobStatusUpdate update, CancellationToken ct)
    {
        _logger.LogDebug("Updating job {JobId} status to {Status}", update.JobId, update.Status);

        // EscapeDataString keeps the id as one path segment, so job "a/b" becomes
        // "agent/print_jobs/a%2Fb/status". The body repeats the whole update, job_id included.
        var response = await _http.PatchAsJsonAsync(
            $"agent/print_jobs/{Uri.EscapeDataString(update.JobId)}/status",
            update,
            JsonOpts.Default,
            ct);
        await EnsureAllowedAsync(response, ct);
    }

    /// <summary>
    /// Report print result back to the server.
    /// </summary>
    public async Task ReportResultAsync(PrintJobResult result, CancellationToken ct)
    {
        // Success gives "completed" with no error code, and failure gives "failed" with
        // "PRINT_ERROR". FiscalNumber and ErrorMessage pass through in both cases, so RawResponse
        // carries ErrorMessage even on success.
        var update = new JobStatusUpdate
        {
            JobId = result.JobId,
            Status = result.Success ? "completed" : "failed",
            FiscalNumber = result.FiscalNumber,
            ErrorCode = result.Success ? null : "PRINT_ERROR",
            RawResponse = result.ErrorMessage,
        };

        // Going through UpdateJobStatusAsync gives the result the same escaping and 403 handling.
        await UpdateJobStatusAsync(update, ct);
    }

    /// <summary>
    /// Fetch pending jobs from the server.
    /// </summary>
    public async Task<List<PrintJobMessage>> GetPendingJobsAsync(CancellationToken ct)
    {
        _logger.LogDebug("Fetching pending jobs");

        var response = await _http.GetAsync("agent/pending_jobs", ct);
        await EnsureAllowedAsync(response, ct);

        // Pending jobs arrive wrapped in cable-message envelopes, and each job sits as raw JSON in
        // the envelope's payload, deserialized separately below.
        var cables = await response.Content.ReadFromJsonAsync<List<CableMessagePayload>>(JsonOpts.Default, ct);
        var result = new List<PrintJobMessage>();

        if (cables != null)
        {
            foreach (var cable in cables)
            {
                // The envelope's action is not checked: any entry with a payload is parsed, and
                // entries whose payload is absent or JSON null are skipped.
                if (cable.Payload.HasValue)
                {
                    var job = JsonSerializer.Deserialize<PrintJobMessage>(cable.Payload.Value, JsonOpts.Default);
                    // A payload that parses but has no job_id is dropped, so every returned job
                    // has a non-empty JobId.
                    if (job != null && !string.IsNullOrEmpty(job.JobId))
                    {
                        result.Add(job);
                    }
                }
            }
        }

        _logger.LogDebug("Fetched {Count} pending jobs", result.Count);
        return result;
    }

    /// <summary>
    /// Fields read from a 403 response body to describe the block.
    /// </summary>
    private sealed record ApiErrorBody(string? Error, string? Code);

    private static async Task EnsureAllowedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Only 403 gets special treatment, and it ends in AgentBlockedException whatever the body
        // holds.
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            // These defaults stand when the body is missing, is not JSON, or has empty code or
            // error fields. A body with only a code keeps "Access denied" as its message.
            string code = "agent_disabled";
            string message = "Access denied";
            try
            {
                var body = await response.Content.ReadFromJsonAsync<ApiErrorBody>(JsonOpts.Default, ct);
                if (body != null)
                {
                    code = string.IsNullOrEmpty(body.Code) ? code : body.Code;
                    message = string.IsNullOrEmpty(body.Error) ? message : body.Error;
                }
            }
            catch
            {
                // Non-JSON body — keep defaults.
            }

            throw new AgentBlockedException(code, message);
        }

        // Any other non-2xx status, 401 included, throws HttpRequestException here.
        response.EnsureSuccessStatusCode();
    }
}

#region Communication DTOs

/// <summary>
/// The job as carried in a pending-job envelope's payload or in the heartbeat's queued_jobs.
/// Strings and lists absent from the JSON stay empty rather than null, which lets JobId be tested
/// with IsNullOrEmpty.
/// </summary>
public class PrintJobMessage {
    [JsonPropertyName("job_id")] public string JobId { get; set; } = "";
    [JsonPropertyName("idempotency_key")] public string IdempotencyKey { get; set; } = "";
    [JsonPropertyName("document_type")] public string DocumentType { get; set; } = "";
    [JsonPropertyName("operator")] public OperatorInfo Operator { get; set; } = new();
    [JsonPropertyName("items")] public List<SaleItem> Items { get; set; } = new();
    [JsonPropertyName("payments")] public List<PaymentInfo> Payments { get; set; } = new();
    [JsonPropertyName("storno_reason")] public string? StornoReason { get; set; }
    [JsonPropertyName("storno_doc_number")] public string? StornoDocNumber { get; set; }
    [JsonPropertyName("storno_datetime")] public string? StornoDateTime { get; set; }
    [JsonPropertyName("storno_fm_number")] public string? StornoFmNumber { get; set; }
    [JsonPropertyName("storno_unique_number")] public string? StornoUniqueNumber { get; set; }
    [JsonPropertyName("report_params")] public ReportParams? ReportParams { get; set; }
}

/// <summary>
/// Absent tax_group and quantity default to "B" and 1.
/// </summary>
public class SaleItem {
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("tax_group")] public string TaxGroup { get; set; } = "B";
    [JsonPropertyName("price")] public decimal Price { get; set; }
    [JsonPropertyName("quantity")] public decimal Quantity { get; set; } = 1;
    [JsonPropertyName("discount_percent")] public decimal? DiscountPercent { get; set; }
    [JsonPropertyName("mk_product")] public bool MkProduct { get; set; }
}

public class PaymentInfo {
    [JsonPropertyName("mode")] public string Mode { get; set; } = "P";
    [JsonPropertyName("amount")] public decimal Amount { get; set; }
}

public class RegisterResponse {
    [JsonPropertyName("agent_id")] public string AgentId { get; set; } = "";
    [JsonPropertyName("machine_id")] public string MachineId { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("token")] public string? Token { get; set; }
}

public class ReportParams {
    [JsonPropertyName("start_date")] public string? StartDate { get; set; }
    [JsonPropertyName("end_date")] public string? EndDate { get; set; }
    [JsonPropertyName("start_number")] public int? StartNumber { get; set; }
    [JsonPropertyName("end_number")] public int? EndNumber { get; set; }
    [JsonPropertyName("amount")] public decimal? Amount { get; set; }
}

/// <summary>
/// Absent operator fields fall back to code 1 and till 1, plus a fixed default password.
/// </summary>
public class OperatorInfo {
    [JsonPropertyName("code")] public int Code { get; set; } = 1;
    [JsonPropertyName("password")] public string Password { get; set; } = "0000";
    [JsonPropertyName("till_number")] public int TillNumber { get; set; } = 1;
}

/// <summary>
/// Fields absent from the server's config keep the defaults below, with empty header and operator
/// arrays rather than null.
/// </summary>
public class ServerAgentConfig {
    [JsonPropertyName("printer_model")] public string PrinterModel { get; set; } = "PF550";
    [JsonPropertyName("com_port")] public string ComPort { get; set; } = "COM1";
    [JsonPropertyName("baud_rate")] public int BaudRate { get; set; } = 9600;
    [JsonPropertyName("receipt_header")] public string[] ReceiptHeader { get; set; } = Array.Empty<string>();
    [JsonPropertyName("operators")] public OperatorInfo[] Operators { get; set; } = Array.Empty<OperatorInfo>();
    [JsonPropertyName("config_version")] public string ConfigVersion { get; set; } = "";
}

public class JobStatusUpdate {
    [JsonPropertyName("job_id")] public string JobId { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("fiscal_number")] public string? FiscalNumber { get; set; }
    [JsonPropertyName("error_code")] public string? ErrorCode { get; set; }
    [JsonPropertyName("raw_response")] public string? RawResponse { get; set; }
}

/// <summary>
/// Timestamp is set from DateTime.UtcNow when the payload is constructed, not when it is sent.
/// </summary>
public class HeartbeatPayload {
    [JsonPropertyName("machine_id")] public string MachineId { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "online";
    [JsonPropertyName("agent_version")] public string AgentVersion { get; set; } = "";
    [JsonPropertyName("printer_connected")] public bool PrinterConnected { get; set; }
    [JsonPropertyName("receipt_open")] public bool ReceiptOpen { get; set; }
    [JsonPropertyName("paper_low")] public bool PaperLow { get; set; }
    [JsonPropertyName("has_paper")] public bool HasPaper { get; set; } = true;
    [JsonPropertyName("is_fiscalized")] public bool IsFiscalized { get; set; }
    [JsonPropertyName("has_error")] public bool HasError { get; set; }
    [JsonPropertyName("timestamp")] public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Payload stays a raw JsonElement so it can be deserialized later, as GetPendingJobsAsync does
/// into PrintJobMessage.
/// </summary>
public class CableMessagePayload {
    [JsonPropertyName("action")] public string Action { get; set; } = "";
    [JsonPropertyName("job_id")] public string? JobId { get; set; }
    [JsonPropertyName("payload")] public JsonElement? Payload { get; set; }
    [JsonPropertyName("config")] public ServerAgentConfig? Config { get; set; }
}

public class HeartbeatResponse {
    [JsonPropertyName("queued_jobs")]
    public List<PrintJobMessage> QueuedJobs { get; set; } = new();
}

/// <summary>
/// Converter that accepts a JSON string, number or boolean and maps it to
/// a .NET string.
/// </summary>
public class FlexibleStringConverter : JsonConverter<string?> {
    /// <summary>
    /// Lets string properties accept loose JSON: 42 becomes "42", 1.5 becomes "1.5" with a dot
    /// whatever the culture, true becomes "true", and JSON null becomes null.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        switch (reader.TokenType) {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.Number:
                // Integers are tried first so they print without a decimal point or exponent. A
                // number too large for a long, such as 1e20, falls through to double and becomes
                // "1E+20".
                if (reader.TryGetInt64(out var i)) return i.ToString();
                if (reader.TryGetDouble(out var d)) return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return null;
            case JsonTokenType.True:  return "true";
            case JsonTokenType.False: return "false";
            default:
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) {
        // Always writes a JSON string, or JSON null for null, so a value read from a number goes
        // back out quoted.
        writer.WriteStringValue(value);
    }
}

#endregion
