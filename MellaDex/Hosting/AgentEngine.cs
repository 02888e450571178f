using MellaDex.Communication;
using MellaDex.Executor;
using MellaDex.Models;
using MellaDex.Printer;
using MellaDex.Printer.Pf;
using MellaDex.Printer.Sy250;
using MellaDex.Recovery;
using MellaDex.Services;
using MellaDex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;

namespace MellaDex.Hosting;

/// <summary>
/// The running agent: a host built from the settings file with every service of the core, started,
/// stopped and rebuilt on demand. The shell's view models reach the printer, API, cable and store
/// through it.
/// </summary>
public class AgentEngine
{
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private IHost? _host;

    /// <summary>Raised after each start, so views re-read what depends on the new services.</summary>
    public event Action? StateChanged;

    public ISynergyPrinter? Printer => GetService<ISynergyPrinter>();
    public ApiClient? Api => GetService<ApiClient>();
    public ActionCableClient? Cable => GetService<ActionCableClient>();
    public LocalJobStore? JobStore => GetService<LocalJobStore>();

    public T? GetService<T>() where T : class => _host?.Services.GetService<T>();

    public async Task StartAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            _host ??= BuildHost(AppPaths.SettingsPath);
            await _host.StartAsync();
        }
        finally { _lifecycle.Release(); }
        StateChanged?.Invoke();
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            if (_host == null) return;
            var host = _host;
            await host.StopAsync();
            _host = null;
            host.Dispose();
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>Stops, rebuilds from the settings file (which may have changed) and starts again.</summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    internal static IHost BuildHost(string settingsPath)
    {
        var builder = new HostApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddJsonFile(settingsPath, optional: true, reloadOnChange: false);
        builder.Services.AddSerilog();

        var services = builder.Services;
        services.Configure<AgentConfig>(builder.Configuration.GetSection("Agent"));
        services.Configure<StorageConfig>(builder.Configuration.GetSection("Storage"));
        services.Configure<RetryConfig>(builder.Configuration.GetSection("Retry"));

        services.AddSingleton<IEcrDevice>(sp =>
        {
            var config = sp.GetRequiredService<IOptions<AgentConfig>>().Value;
            return new SynergyProtocol(config.ComPort, config.BaudRate);
        });
        services.AddSingleton<ISynergyPrinter>(sp => sp.GetRequiredService<IOptions<AgentConfig>>().Value.PrinterModel switch
        {
            "PF550" or "PF700" => ActivatorUtilities.CreateInstance<PfPrinter>(sp),
            "SY250" => ActivatorUtilities.CreateInstance<Sy250Printer>(sp),
            var model => throw new NotSupportedException($"Printer model '{model}' is not supported"),
        });
        services.AddSingleton<LocalJobStore>();
        services.AddSingleton<CheckpointStore>();
        services.AddSingleton<RecoveryService>();
        services.AddSingleton(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
        services.AddSingleton<ApiClient>();
        services.AddSingleton<ActionCableClient>();
        services.AddSingleton<AgentGate>();
        services.AddSingleton<AgentReadySignal>();
        services.AddSingleton<FirstRunService>();
        services.AddSingleton<IUpdateService, VelopackUpdateService>();
        services.AddSingleton<ReceiptExecutor>();
        services.AddSingleton<StornoExecutor>();
        services.AddSingleton<ReportExecutor>();
        services.AddSingleton<PrintJobExecutor>();

        services.AddHostedService<AgentWorker>();
        services.AddHostedService<JobConsumer>();
        services.AddHostedService<SyncWorker>();
        return builder.Build();
    }
}
