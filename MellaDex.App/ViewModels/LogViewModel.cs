using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Serilog;
using Serilog.Events;
using MellaDex.Helpers;
using MellaDex.Logging;
using MellaDex.Models;

namespace MellaDex.ViewModels;

// Logs view model — real-time log stream with level filter and search.
public class LogViewModel : ViewModelBase
{
    private readonly ObservableSerilogSink _sink;
    private bool _isPaused;
    private string _selectedLevel = "All";
    private string _searchText = "";
    private bool _autoScroll = true;
    private string _copyMessage = "";

    public LogViewModel(ObservableSerilogSink sink)
    {
        _sink = sink;
        // This is the sink's own collection, not a copy, so Clear on the sink empties it.
        AllEntries = sink.Entries;
        // The initial copy skips filtering, which only matches the default "All" level with empty
        // search.
        FilteredEntries = new ObservableCollection<LogEntry>(AllEntries);

        // Subscribe to new entries
        AllEntries.CollectionChanged += OnEntriesChanged;

        ClearCommand = new RelayCommand(() =>
        {
            // Clearing the sink is not an Add, so OnEntriesChanged ignores it. The filtered list
            // has to be cleared here.
            _sink.Clear();
            FilteredEntries.Clear();
        });

        TogglePauseCommand = new RelayCommand(() => IsPaused = !IsPaused);

        CopyCommand = new RelayCommand(CopyLogs);

        // There are no Verbose or Debug choices. Only "All" shows those levels.
        FilterLevels = new ObservableCollection<string>
        {
            "All", "Information", "Warning", "Error", "Fatal"
        };
    }

    /// <summary>Full list of log entries (newest last).</summary>
    public ObservableCollection<LogEntry> AllEntries { get; }

    /// <summary>Currently displayed entries after filter and search.</summary>
    public ObservableCollection<LogEntry> FilteredEntries { get; }

    /// <summary>Available level values for the filter dropdown.</summary>
    public ObservableCollection<string> FilterLevels { get; }

    /// <summary>Selected minimum log level, or "All".</summary>
    public string SelectedLevel
    {
        get => _selectedLevel;
        // Rebuilds the whole filtered list even when the value is unchanged.
        set { SetField(ref _selectedLevel, value); ApplyFilter(); }
    }

    /// <summary>Search text — filters entries by message when non-empty.</summary>
    public string SearchText
    {
        get => _searchText;
        set { SetField(ref _searchText, value); ApplyFilter(); }
    }

    /// <summary>Whether new entries are held back from the displayed list.</summary>
    public bool IsPaused
    {
        get => _isPaused;
        set => SetField(ref _isPaused, value);
    }

    /// <summary>Whether the log should auto-scroll to the latest entry.</summary>
    public bool AutoScroll
    {
        get => _autoScroll;
        set => SetField(ref _autoScroll, value);
    }

    /// <summary>Copy operation feedback message, cleared again after a few seconds.</summary>
    public string CopyMessage
    {
        get => _copyMessage;
        set => SetField(ref _copyMessage, value);
    }

    public ICommand ClearCommand { get; }
    public ICommand TogglePauseCommand { get; }

    /// <summary>
    /// Copies the currently visible (filtered/searched) log lines to the clipboard
    /// and reports the result in <see cref="CopyMessage"/> for ~4 s.
    /// </summary>
    public ICommand CopyCommand { get; }

    private void CopyLogs()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{ProductInfo.ProductName} {AppVersion.Current} — log export");
        // The "+" marks the level as a minimum. For example, "Warning" also includes Error and
        // Fatal.
        var levelLabel = _selectedLevel == "All" ? "all levels" : _selectedLevel + "+";
        var searchLabel = string.IsNullOrWhiteSpace(_searchText) ? "" : $", search \"{_searchText}\"";
        sb.AppendLine($"{FilteredEntries.Count} lines ({levelLabel}{searchLabel})");
        sb.AppendLine(new string('-', 48));
        foreach (var entry in FilteredEntries)
        {
            sb.Append(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss")).Append(' ');
            sb.Append(entry.LevelShort).Append(' ');
            sb.Append(entry.Message).AppendLine();
            if (!string.IsNullOrEmpty(entry.Exception))
                sb.AppendLine(entry.Exception);
        }

        try
        {
            // Nothing is placed on the clipboard when no lines match, although the header is built
            // anyway.
            if (FilteredEntries.Count == 0)
                CopyMessage = "No log lines to copy";
            else
            {
                // Clipboard.SetText can throw while another process holds the clipboard.
                Clipboard.SetText(sb.ToString());
                CopyMessage = $"Copied {FilteredEntries.Count} lines to clipboard";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to copy logs to clipboard");
            CopyMessage = $"Copy failed: {ex.Message}";
        }

        // The continuation runs on a pool thread, so the bound property is reset through the
        // dispatcher.
        _ = Task.Delay(4000).ContinueWith(_ =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() => CopyMessage = ""));
    }

    /// <summary>Called when the sink's entry collection changes.</summary>
    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Entries arriving while paused are skipped here but stay in AllEntries. The next filter
        // or search change brings them back.
        if (IsPaused || e.Action != NotifyCollectionChangedAction.Add || e.NewItems is null)
            return;

        foreach (LogEntry entry in e.NewItems)
        {
            if (MatchesFilter(entry))
                FilteredEntries.Add(entry);
        }
    }

    /// <summary>Re-filters FilteredEntries from scratch using the current level and search criteria.</summary>
    private void ApplyFilter()
    {
        FilteredEntries.Clear();
        foreach (var entry in AllEntries)
        {
            if (MatchesFilter(entry))
                FilteredEntries.Add(entry);
        }
    }

    private bool MatchesFilter(LogEntry entry)
    {
        // Level filter
        if (_selectedLevel != "All")
        {
            // An unrecognised level maps to Verbose, which lets every entry through.
            var minLevel = _selectedLevel switch
            {
                "Information" => LogEventLevel.Information,
                "Warning" => LogEventLevel.Warning,
                "Error" => LogEventLevel.Error,
                "Fatal" => LogEventLevel.Fatal,
                _ => LogEventLevel.Verbose
            };
            // This relies on the LogEventLevel order Verbose < Debug < Information < Warning <
            // Error < Fatal.
            if (entry.Level < minLevel)
                return false;
        }

        // Search filter
        if (!string.IsNullOrWhiteSpace(_searchText) &&
            !entry.Message.Contains(_searchText, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }
}
