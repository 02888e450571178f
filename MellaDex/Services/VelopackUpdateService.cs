using MellaDex.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Velopack;
using Velopack.Locators;

namespace MellaDex.Services;

/// <summary>
/// Updates the installed agent from <see cref="AgentConfig.UpdateFeedUrl"/> with Velopack: check,
/// download, apply and restart.
/// </summary>
public class VelopackUpdateService : IUpdateService
{
    private readonly ILogger<VelopackUpdateService> _logger;
    private readonly AgentConfig _config;

    public VelopackUpdateService(ILogger<VelopackUpdateService> logger, IOptions<AgentConfig> config)
    {
        _logger = logger;
        _config = config.Value;
    }

    public async Task CheckAndApplyAsync(CancellationToken ct)
    {
        // The shell sets the locator with Velopack's startup hook; a host without it gets the
        // platform's default.
        var manager = new UpdateManager(_config.UpdateFeedUrl, null,
            VelopackLocator.IsCurrentSet ? null : VelopackLocator.CreateDefaultForPlatform());
        if (!manager.IsInstalled)
        {
            _logger.LogInformation("Update check skipped: the agent is not an installed Velopack app");
            return;
        }

        var update = await manager.CheckForUpdatesAsync();
        if (update == null)
        {
            _logger.LogInformation("No update available (current {Version})", manager.CurrentVersion);
            return;
        }

        _logger.LogInformation("Downloading update {Version}", update.TargetFullRelease.Version);
        await manager.DownloadUpdatesAsync(update, cancelToken: ct);
        _logger.LogInformation("Applying update {Version} and restarting", update.TargetFullRelease.Version);
        manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
    }
}
