/*
 * Lists the locally stored print jobs for the Jobs tab and manages their retry, purge, backup and
 * clearing. Every operation reads the engine's JobStore on demand. RefreshAsync rebuilds Jobs and
 * StatsText on the UI dispatcher, and it runs when the filter or search text changes, on each
 * two-second timer tick, and after a retry, purge or clear. The timer runs only between
 * OnTabActivated and OnTabDeactivated. Export and Clear use SelectedClearScope rather than the
 * display filter, and Clear deletes only after the optional JSON backup from ExportToFileAsync
 * succeeds or is declined. JobRowViewModel turns each StoredJob into display strings and a status
 * brush.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Serilog;
using MellaDex.Helpers;
using MellaDex.Hosting;
using MellaDex.Models;
using MellaDex.Storage;

namespace MellaDex.ViewModels;

/// <summary>View-model for the Jobs tab. Displays local print job status.</summary>
public class JobsViewModel : ViewModelBase
{
    /// <summary>
    /// JobStore is read fresh on every operation because it may be null, and in that case the
    /// operation stops.
    /// </summary>
    private readonly AgentEngine _engine;
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

    public JobsViewModel(AgentEngine engine)
    {
        _engine = engine;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // The task is discarded because RetryAsync catches its own failures, and the command
        // parameter is passed through unchecked so that RetryAsync can reject anything that is not
        // a job id.
        RetryCommand = new RelayCommand(o => { _ = RetryAsync(o!); });
        PurgeCommand = new AsyncRelayCommand(PurgeAsync);
        ExportCommand = new AsyncRelayCommand(ExportAsync);
        ClearCommand = new AsyncRelayCommand(ClearAsync);

        // A DispatcherTimer ticks on the UI thread. It is created stopped and only started by
        // OnTabActivated.
        _refreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _refreshTimer.Tick += async (_, _) => await RefreshAsync();
    }

    // ── Status filter ────────────────────────────────────────────────

    /// <summary>Value/label pair for the status filter and clear-scope combos.</summary>
    public record StatusFilter(string Value, string Label)
    {
        /// <summary>
        /// Combo boxes and string conversions show Label, while Value carries the status key sent
        /// to the store.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// The first entry must stay "all" because SelectedFilter falls back to index 0, and "all" is
    /// turned into a null filter before querying.
    /// </summary>
    public List<StatusFilter> StatusFilters { get; } =
    [
        new("all", "All statuses"),
        new("pending", "Pending"),
        new("printing", "Printing"),
        new("completed", "Completed"),
        new("failed", "Failed"),
        new("pending_sync", "Pending sync")
    ];

    private StatusFilter? _selectedFilter;
    public StatusFilter SelectedFilter
    {
        // Lazily defaults to the first entry, so binding never sees null.
        get => _selectedFilter ?? (_selectedFilter = StatusFilters[0]);
        set
        {
            // The list is re-queried only when SetField reports a real change, and the task is not
            // awaited.
            if (SetField(ref _selectedFilter, value))
                _ = RefreshAsync();
        }
    }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetField(ref _searchText, value))
                _ = RefreshAsync();
        }
    }

    private StatusFilter? _selectedClearScope;
    /// <summary>Scope for the Export/Clear buttons (defaults to completed jobs).</summary>
    public StatusFilter SelectedClearScope
    {
        // Defaults to the "completed" entry, independent of SelectedFilter. Changing it does not
        // refresh the list.
        get => _selectedClearScope ?? (_selectedClearScope = StatusFilters.First(f => f.Value == "completed"));
        set => SetField(ref _selectedClearScope, value);
    }

    // ── Observable collections ───────────────────────────────────────

    public ObservableCollection<JobRowViewModel> Jobs { get; } = [];

    private string _statsText = "";
    public string StatsText { get => _statsText; set => SetField(ref _statsText, value); }

    private string _message = "";
    public string Message { get => _message; set => SetField(ref _message, value); }

    // ── Commands ─────────────────────────────────────────────────────

    public ICommand RefreshCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand PurgeCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ClearCommand { get; }

    // ── Methods ──────────────────────────────────────────────────────

    public async Task RefreshAsync()
    {
        try
        {
            var store = _engine.JobStore;
            if (store is null) return;

            // For example, "failed" is passed to the store unchanged, while "all" becomes null.
            var filter = SelectedFilter.Value == "all" ? null : SelectedFilter.Value;
            // Whitespace-only search text counts as no search.
            var search = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            var jobs = await store.GetAllJobsAsync(filter, search);
            // Stats are requested without filter or search, so StatsText always describes every
            // job.
            var stats = await store.GetJobStatsAsync();

            // Dispatcher.Invoke applies the update on the UI thread whichever thread reaches this
            // point. With no Application.Current, the list and stats are left as they were.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                Jobs.Clear();
                foreach (var job in jobs)
                    Jobs.Add(new JobRowViewModel(job));

                // "In queue" adds pending and printing, so 3 pending plus 1 printing shows "4 in
                // queue".
                StatsText = $"{stats.Total} total  ·  {stats.Completed} completed  ·  " +
                            $"{stats.Failed} failed  ·  {stats.Pending + stats.Printing} in queue  ·  " +
                            $"{stats.PendingSync} pending sync";
            });
        }
        catch (Exception ex)
        {
            // Refresh failures are only logged and Message is untouched, so the next timer tick
            // simply tries again.
            Log.Warning(ex, "Failed to refresh jobs list");
        }
    }

    private async Task RetryAsync(object param)
    {
        // The parameter must be a boxed long. A boxed int such as 5 fails this pattern and the
        // retry is silently ignored.
        if (param is not long id) return;
        try
        {
            var store = _engine.JobStore;
            if (store is null) return;
            await store.ResetForRetryAsync(id);
            Message = $"Job #{id} queued for retry";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to retry job {Id}", param);
            Message = $"[X] Retry failed: {ex.Message}";
        }
    }

    private async Task PurgeAsync()
    {
        try
        {
            var store = _engine.JobStore;
            if (store is null) return;

            // Jobs older than 30 days are purged, and the count the store returns decides the
            // message.
            var removed = await store.PurgeOldJobsAsync(days: 30);
            await RefreshAsync();
            Message = removed > 0 ? $"Purged {removed} synced jobs older than 30 days" : "Nothing to purge";
        }
        catch (Exception ex)
        {
            Message = $"[X] Purge failed: {ex.Message}";
        }
    }

    /// <summary>Maximum rows pulled for a single export/clear (defensive cap).</summary>
    private const int ExportLimit = 100_000;

    private async Task ExportAsync()
    {
        // The scope is read once, so a change during the awaits does not alter this export.
        var scope = SelectedClearScope;
        // Null means ExportToFileAsync already wrote its own message (error or no jobs), so
        // Message is only set for saved or cancelled.
        var saved = await ExportToFileAsync(scope);
        if (saved is not null)
            Message = saved.Value ? "Backup saved" : "Export cancelled";
    }

    /// <summary>
    /// Writes every job matching <paramref name="scope"/> to a prompted
    /// JSON file. Returns <c>null</c> on error, <c>false</c> if the user
    /// cancelled the save dialog, <c>true</c> on success.
    /// </summary>
    private async Task<bool?> ExportToFileAsync(StatusFilter scope)
    {
        try
        {
            var store = _engine.JobStore;
            if (store is null) { Message = "[X] Job store not available"; return null; }

            var filter = scope.Value == "all" ? null : scope.Value;
            // Search text is ignored and at most ExportLimit rows are read.
            var jobs = await store.GetAllJobsAsync(filter, null, ExportLimit);
            // With the Completed scope this reads "No completed jobs to export". Returning null
            // keeps this message when the caller checks the result.
            if (jobs.Count == 0) { Message = $"No {scope.Label.ToLowerInvariant()} jobs to export"; return null; }

            // A local-time stamp in the suggested name keeps successive backups from colliding.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var dialog = new SaveFileDialog
            {
                Title = "Save job backup",
                Filter = "JSON backup (*.json)|*.json|All files (*.*)|*.*",
                FileName = $"telmemex-jobs-{scope.Value}-{stamp}.json",
                DefaultExt = ".json"
            };
            // ShowDialog returns bool?, so a cancelled or closed dialog (false or null) both count
            // as cancelled.
            if (dialog.ShowDialog() != true) return false;

            // Anonymous-type property names are serialized exactly as written. The "o" format
            // gives a round-trip timestamp with offset.
            var payload = new
            {
                exported_at = DateTime.Now.ToString("o"),
                agent_version = AppVersion.Current,
                scope = scope.Value,
                count = jobs.Count,
                jobs
            };
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(dialog.FileName, json);

            Log.Information("Exported {Count} jobs ({Scope}) to {Path}", jobs.Count, scope.Value, dialog.FileName);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Job export failed");
            Message = $"[X] Export failed: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Counts the matching jobs first so that the confirmation shows a real number and an empty
    /// scope stops before any prompt.
    /// </summary>
    private async Task ClearAsync()
    {
        try
        {
            var store = _engine.JobStore;
            if (store is null) return;

            var scope = SelectedClearScope;
            var filter = scope.Value == "all" ? null : scope.Value;
            var jobs = await store.GetAllJobsAsync(filter, null, ExportLimit);
            if (jobs.Count == 0)
            {
                Message = $"No {scope.Label.ToLowerInvariant()} jobs to clear";
                return;
            }

            // Yes exports a backup and then deletes, No deletes without a backup, and Cancel (or
            // closing the box) stops. Yes is the default button.
            var answer = MessageBox.Show(
                $"This permanently deletes {jobs.Count} {scope.Label.ToLowerInvariant()} " +
                "job(s) from this computer's local history.\n\n" +
                "This cannot be undone.\n\n" +
                "Save a backup file first?",
                "Clear job history",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Yes);

            if (answer == MessageBoxResult.Cancel)
            {
                Message = "Clear cancelled";
                return;
            }

            if (answer == MessageBoxResult.Yes)
            {
                // Uses the same scope, so the backup holds exactly the statuses about to be
                // deleted.
                var saved = await ExportToFileAsync(scope);
                if (saved != true)
                {
                    // export null = error (already reported), false = cancelled
                    Message = saved == false ? "Clear cancelled (backup not saved)" : Message;
                    return;
                }
            }

            // Uses the same null-for-all filter as the count query, and the store's own deleted
            // count is what gets reported.
            var deleted = await store.DeleteJobsByStatusAsync(filter);
            await RefreshAsync();
            // For example: "Cleared 12 completed job(s) from local history".
            Message = $"Cleared {deleted} {scope.Label.ToLowerInvariant()} job(s) from local history";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Clear job history failed");
            Message = $"[X] Clear failed: {ex.Message}";
        }
    }

    public void OnTabActivated()
    {
        // Refreshes at once instead of waiting two seconds for the first tick.
        _ = RefreshAsync();
        _refreshTimer.Start();
    }

    public void OnTabDeactivated()
    {
        // Stopping the timer halts polling while the tab is hidden. SelectedFilter and SearchText
        // changes still refresh.
        _refreshTimer.Stop();
    }
}

/// <summary>Display row for a single job.</summary>
public class JobRowViewModel
{
    /// <summary>
    /// The brushes are static and reused by every row instead of being allocated per job.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush Gray = new(System.Windows.Media.Color.FromRgb(158, 158, 158));
    private static readonly System.Windows.Media.SolidColorBrush Blue = new(System.Windows.Media.Color.FromRgb(33, 150, 243));
    private static readonly System.Windows.Media.SolidColorBrush Green = new(System.Windows.Media.Color.FromRgb(76, 175, 80));
    private static readonly System.Windows.Media.SolidColorBrush Red = new(System.Windows.Media.Color.FromRgb(244, 67, 54));
    private static readonly System.Windows.Media.SolidColorBrush Amber = new(System.Windows.Media.Color.FromRgb(255, 152, 0));

    public JobRowViewModel(StoredJob job)
    {
        Id = job.Id;
        TypeDisplay = JobLabels.DocumentType(job.DocumentType);
        // A missing fiscal number is shown as a dash.
        FiscalNumber = job.FiscalNumber ?? "–";
        // Shown as used/maximum, for example 2/3.
        AttemptsDisplay = $"{job.AttemptCount}/{job.MaxAttempts}";
        // Only failed jobs get the non-empty "True", which the row binds to for showing retry.
        CanRetry = job.Status == "failed" ? "True" : "";
        // A job counts as synced when SyncedAt holds any non-empty text.
        var isSynced = !string.IsNullOrEmpty(job.SyncedAt);
        StatusDisplay = JobLabels.Status(job.Status, isSynced);

        // Order matters: the unsynced "completed" arm must precede the plain one, and any unlisted
        // status falls through to amber.
        StatusColor = job.Status switch
        {
            "pending" => Gray,
            "printing" => Blue,
            "completed" when !isSynced => Amber,
            "completed" => Green,
            "failed" => Red,
            _ => Amber
        };

        // RoundtripKind keeps the parsed UTC or offset kind so ToLocalTime converts correctly. A
        // time with no zone is treated as UTC by ToLocalTime, and an unparseable value is shown
        // raw.
        CreatedDisplay = DateTime.TryParse(job.CreatedAt,
            null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToLocalTime().ToString("dd MMM HH:mm")
            : job.CreatedAt;

        // An error message takes precedence. Otherwise type and status are shown, with the remote
        // id appended only when present.
        Detail = !string.IsNullOrEmpty(job.ErrorMessage)
            ? $"{job.ErrorCode}: {job.ErrorMessage}"
            : $"{job.DocumentType} · {job.Status}" +
              (string.IsNullOrEmpty(job.RemoteId) ? "" : $" · remote #{job.RemoteId}");
    }

    public long Id { get; }
    public string TypeDisplay { get; }
    public string StatusDisplay { get; }
    public string FiscalNumber { get; }
    public string AttemptsDisplay { get; }
    public string CreatedDisplay { get; }
    public string Detail { get; }
    /// <summary>Status color as a SolidColorBrush.</summary>
    public System.Windows.Media.SolidColorBrush StatusColor { get; }

    /// <summary>Whether retry is available (empty string when false).</summary>
    public string CanRetry { get; }
}
