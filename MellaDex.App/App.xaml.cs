using System.Windows;
using MellaDex.Hosting;
using MellaDex.Logging;
using MellaDex.Storage;
using MellaDex.ViewModels;
using Serilog;

namespace MellaDex;

public partial class App : Application
{
    private AgentEngine? _engine;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var sink = new ObservableSerilogSink();
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(AppPaths.LogsDir, "melladex-.log"), rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14)
            .WriteTo.Sink(sink)
            .CreateLogger();

        _engine = new AgentEngine();
        new MainWindow { DataContext = new MainViewModel(_engine, sink) }.Show();

        try
        {
            // Off the UI thread: the first printer connect can take several seconds.
            await Task.Run(_engine.StartAsync);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The agent failed to start");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_engine != null) Task.Run(_engine.StopAsync).GetAwaiter().GetResult();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
