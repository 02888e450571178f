using System.Windows.Threading;
using MellaDex.Hosting;
using MellaDex.Models;
using MellaDex.Recovery;
using MellaDex.Services;

namespace MellaDex.ViewModels;

/// <summary>The Status tab: printer, server connection or block, last crash recovery, version.</summary>
public class StatusViewModel : ViewModelBase
{
    private readonly AgentEngine _engine;
    private readonly DispatcherTimer _timer;

    public StatusViewModel(AgentEngine engine)
    {
        _engine = engine;
        _engine.StateChanged += Refresh;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        Refresh();
    }

    private string _printerStatus = "";
    private string _serverStatus = "";
    private string _recoveryStatus = "";

    public string PrinterStatus { get => _printerStatus; set => SetField(ref _printerStatus, value); }
    public string ServerStatus { get => _serverStatus; set => SetField(ref _serverStatus, value); }
    public string RecoveryStatus { get => _recoveryStatus; set => SetField(ref _recoveryStatus, value); }
    public string Version => $"{ProductInfo.ProductName} {AppVersion.Current}";

    private void Refresh()
    {
        try
        {
            PrinterStatus = _engine.Printer?.IsConnected == true ? "Printer connected" : "Printer not connected";

            var gate = _engine.GetService<AgentGate>();
            ServerStatus = gate?.IsBlocked == true ? $"Blocked by the server: {gate.Reason}"
                : _engine.Cable?.IsConnected == true ? "Connected to the server" : "Not connected to the server";

            var last = _engine.GetService<RecoveryService>()?.LastResult;
            RecoveryStatus = last == null ? "" : $"Last recovery: {last.Action}" +
                (last.StuckJobId is { } stuck ? $", job #{stuck}" : "") +
                (last.RequeuedJobId is { } requeued ? $", requeued as #{requeued}" : "") +
                (last.FiscalNumber is { } fiscal ? $", fiscal #{fiscal}" : "") +
                (last.ErrorMessage is { } error ? $" — {error}" : "");
        }
        catch (Exception ex)
        {
            PrinterStatus = $"[X] {ex.Message}";
        }
    }
}
