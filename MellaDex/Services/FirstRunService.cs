using System.Text.Json;
using System.Text.Json.Nodes;
using MellaDex.Communication;
using MellaDex.Models;
using MellaDex.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MellaDex.Services;

/// <summary>
/// First run: an agent with no token registers by its machine id and waits until the server
/// approves it and hands out a token, which is kept in the settings file and used at once.
/// </summary>
public class FirstRunService
{
    private readonly ILogger<FirstRunService> _logger;
    private readonly AgentConfig _config;
    private readonly ApiClient _api;

    public FirstRunService(ILogger<FirstRunService> logger, IOptions<AgentConfig> config, ApiClient api)
    {
        _logger = logger;
        _config = config.Value;
        _api = api;
    }

    /// <summary>Wait between two registration polls.</summary>
    internal TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(10);

    public bool NeedsRegistration => string.IsNullOrEmpty(_config.Token);

    public async Task RegisterAndWaitForApprovalAsync(CancellationToken ct)
    {
        while (true)
        {
            try
            {
                var response = await _api.RegisterAsync(ct);
                // The server assigns a machine id on the first call; later polls send it back.
                if (!string.IsNullOrEmpty(response.MachineId))
                    _api.UseIdentity(response.MachineId, _config.Token);

                if (!string.IsNullOrEmpty(response.Token))
                {
                    _api.UseIdentity(_config.MachineId, response.Token);
                    SaveToSettingsFile();
                    _logger.LogInformation("Agent {AgentId} approved; token saved", response.AgentId);
                    return;
                }
                _logger.LogInformation("Registration {Status}; waiting for approval (machine id {MachineId})",
                    response.Status, _config.MachineId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogWarning("Registration failed: {Message}", ex.Message);
            }
            await Task.Delay(PollInterval, ct);
        }
    }

    /// <summary>Writes MachineId and Token into the Agent section, keeping everything else.</summary>
    private void SaveToSettingsFile()
    {
        var path = AppPaths.SettingsPath;
        var root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject() : new JsonObject();
        if (root["Agent"] is not JsonObject agent)
            root["Agent"] = agent = new JsonObject();
        agent["MachineId"] = _config.MachineId;
        agent["Token"] = _config.Token;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
