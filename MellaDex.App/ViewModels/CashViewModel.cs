using System.Globalization;
using System.Windows.Input;
using MellaDex.Hosting;
using MellaDex.Printer;

namespace MellaDex.ViewModels;

/// <summary>The Cash tab: service cash in and out, and the cash drawer.</summary>
public class CashViewModel : PrinterActionViewModelBase
{
    public CashViewModel(AgentEngine engine) : base(engine)
    {
        CashInCommand = new AsyncRelayCommand(() => CashAsync(+1));
        CashOutCommand = new AsyncRelayCommand(() => CashAsync(-1));
        OpenDrawerCommand = new AsyncRelayCommand(async () =>
            Result = await RunAsync(p => { p.OpenCashDrawer(); return "[OK] Drawer opened"; }));
        RefreshCapabilities();
    }

    private string _amount = "";
    private string _result = "";
    public string Amount { get => _amount; set => SetField(ref _amount, value); }
    public string Result { get => _result; set => SetField(ref _result, value); }

    public bool CanCashInOut { get; private set; }
    public bool CanOpenDrawer { get; private set; }

    public ICommand CashInCommand { get; }
    public ICommand CashOutCommand { get; }
    public ICommand OpenDrawerCommand { get; }

    private async Task CashAsync(int sign)
    {
        if (!decimal.TryParse(Amount, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            Result = "[X] Enter an amount such as 100.00";
            return;
        }
        Result = await RunAsync(p =>
        {
            var r = p.CashInOut(sign * amount);
            return $"[OK] Cash {(sign > 0 ? "in" : "out")} {amount:F2} — in drawer {r.CashSum}, service in {r.ServiceIn}, out {r.ServiceOut}";
        });
    }

    protected override void RefreshCapabilities()
    {
        CanCashInOut = Supports(PrinterOperation.CashInOut);
        CanOpenDrawer = Supports(PrinterOperation.OpenCashDrawer);
        OnPropertyChanged(string.Empty);
    }
}
