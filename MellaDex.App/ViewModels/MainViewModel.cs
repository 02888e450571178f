/*
 * Builds each tab's view model from one shared AgentEngine, with the log tab fed by the Serilog
 * sink instead, and tracks the selected tab index. Leaving or entering the jobs tab index stops or
 * starts the jobs view model's polling, so job refreshes run only while that tab is showing.
 */
using MellaDex.Hosting;
using MellaDex.Logging;

namespace MellaDex.ViewModels;

/// <summary>
/// Top-level view model — shell UI with tab navigation.
/// </summary>
public class MainViewModel : ViewModelBase
{
    private int _selectedTab;

    public StatusViewModel Status { get; }
    public ConfigViewModel Config { get; }
    public DiagnosticsViewModel Diagnostics { get; }
    public ReportsViewModel Reports { get; }
    public CashViewModel Cash { get; }
    public JobsViewModel Jobs { get; }
    public LogViewModel Log { get; }
    public AboutViewModel About { get; }

    /// <summary>
    /// The SelectedTab value at which Jobs is activated.
    /// </summary>
    private const int JobsTab = 5;

    public int SelectedTab
    {
        get => _selectedTab;
        set
        {
            var previous = _selectedTab;
            // previous is captured before SetField overwrites it. Re-selecting the same tab
            // changes nothing, so the timer is not restarted.
            if (!SetField(ref _selectedTab, value)) return;

            // Pause the jobs poll timer while the tab is not visible.
            if (previous == JobsTab) Jobs.OnTabDeactivated();
            if (value == JobsTab) Jobs.OnTabActivated();
        }
    }

    public MainViewModel(AgentEngine engine, ObservableSerilogSink logSink)
    {
        Status = new StatusViewModel(engine);
        Config = new ConfigViewModel(engine);
        Diagnostics = new DiagnosticsViewModel(engine);
        Reports = new ReportsViewModel(engine);
        Cash = new CashViewModel(engine);
        Jobs = new JobsViewModel(engine);
        Log = new LogViewModel(logSink);
        About = new AboutViewModel(engine);
    }
}
