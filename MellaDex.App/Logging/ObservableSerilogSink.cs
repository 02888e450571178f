using System.Collections.ObjectModel;
using System.Windows;
using Serilog.Core;
using Serilog.Events;

namespace MellaDex.Logging;

/// <summary>One log line as the Log tab shows it.</summary>
public record LogEntry(DateTime Timestamp, LogEventLevel Level, string Message, string? Exception)
{
    public string LevelShort => Level switch
    {
        LogEventLevel.Verbose => "VRB",
        LogEventLevel.Debug => "DBG",
        LogEventLevel.Information => "INF",
        LogEventLevel.Warning => "WRN",
        LogEventLevel.Error => "ERR",
        _ => "FTL",
    };
}

/// <summary>A Serilog sink that keeps the log lines in a collection the Log tab binds to.</summary>
public class ObservableSerilogSink : ILogEventSink
{
    public ObservableCollection<LogEntry> Entries { get; } = new();

    public void Emit(LogEvent logEvent)
    {
        var entry = new LogEntry(logEvent.Timestamp.LocalDateTime, logEvent.Level,
            logEvent.RenderMessage(), logEvent.Exception?.ToString());
        OnUiThread(() => Entries.Add(entry));
    }

    public void Clear() => OnUiThread(Entries.Clear);

    /// <summary>The bound collection may only change on the dispatcher's thread.</summary>
    private static void OnUiThread(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
