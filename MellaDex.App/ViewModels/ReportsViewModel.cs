using System.Windows.Input;
using MellaDex.Hosting;
using MellaDex.Printer;

namespace MellaDex.ViewModels;

/// <summary>The Reports tab: daily, control, diagnostic and fiscal-memory reports, and printer totals.</summary>
public class ReportsViewModel : PrinterActionViewModelBase
{
    public ReportsViewModel(AgentEngine engine) : base(engine)
    {
        XReportCommand = Command(p => { p.DailyXReport(); return "[OK] X report printed"; });
        ZReportCommand = Command(p => $"[OK] Z report printed, closure #{p.DailyZReport().ClosureNumber}");
        ExtendedControlCommand = Command(p => { p.ExtendedControlReport(); return "[OK] Extended control report printed"; });
        DiagnosticReportCommand = Command(p => { p.PrintDiagnosticReport(); return "[OK] Diagnostic report printed"; });
        TaxRatesPeriodCommand = Command(p => { p.TaxRatesPeriodReport(StartDate, EndDate); return "[OK] Tax rates report printed"; });
        FmShortByDateCommand = Command(p => { p.FmShortByDateReport(StartDate, EndDate); return "[OK] FM short report printed"; });
        FmDetailedByDateCommand = Command(p => { p.FmDetailedByDateReport(StartDate, EndDate); return "[OK] FM detailed report printed"; });
        FmShortByNumberCommand = Command(p => { p.FmShortByNumberReport(StartNumber, EndNumber); return "[OK] FM short report printed"; });
        FmDetailedByNumberCommand = Command(p => { p.FmDetailedByNumberReport(StartNumber, EndNumber); return "[OK] FM detailed report printed"; });
        DailySumsCommand = Command(p =>
        {
            var s = p.GetDailySums();
            return $"Total {s.Total}, storno {s.StornoTotal}, fiscal receipts {s.FiscalCount}, storno receipts {s.StornoCount}";
        });
        PaymentBreakdownCommand = Command(p =>
        {
            var b = p.GetPaymentBreakdown();
            return $"Cash {b.Cash}, credit {b.Credit}, debit {b.Debit}, cheque {b.Cheque}, closure #{b.ClosureNumber}, next receipt #{b.NextReceipt}";
        });
        LastDocumentNumberCommand = Command(p => $"Last document #{p.GetLastDocumentNumber()}");
        RefreshCapabilities();
    }

    /// <summary>Report dates in the printer's DDMMYY form.</summary>
    public string StartDate { get => _startDate; set => SetField(ref _startDate, value); }
    public string EndDate { get => _endDate; set => SetField(ref _endDate, value); }
    public int StartNumber { get => _startNumber; set => SetField(ref _startNumber, value); }
    public int EndNumber { get => _endNumber; set => SetField(ref _endNumber, value); }
    public string Result { get => _result; set => SetField(ref _result, value); }
    private string _startDate = DateTime.Today.ToString("ddMMyy");
    private string _endDate = DateTime.Today.ToString("ddMMyy");
    private int _startNumber = 1, _endNumber = 1;
    private string _result = "";

    public bool CanExtendedControl { get; private set; }
    public bool CanDiagnosticReport { get; private set; }
    public bool CanTaxRatesPeriod { get; private set; }
    public bool CanFmShortByDate { get; private set; }
    public bool CanFmShortByNumber { get; private set; }
    public bool CanFmDetailedByDate { get; private set; }
    public bool CanFmDetailedByNumber { get; private set; }
    public bool CanDailySums { get; private set; }
    public bool CanPaymentBreakdown { get; private set; }
    public bool CanLastDocumentNumber { get; private set; }

    public ICommand XReportCommand { get; }
    public ICommand ZReportCommand { get; }
    public ICommand ExtendedControlCommand { get; }
    public ICommand DiagnosticReportCommand { get; }
    public ICommand TaxRatesPeriodCommand { get; }
    public ICommand FmShortByDateCommand { get; }
    public ICommand FmShortByNumberCommand { get; }
    public ICommand FmDetailedByDateCommand { get; }
    public ICommand FmDetailedByNumberCommand { get; }
    public ICommand DailySumsCommand { get; }
    public ICommand PaymentBreakdownCommand { get; }
    public ICommand LastDocumentNumberCommand { get; }

    private AsyncRelayCommand Command(Func<ISynergyPrinter, string> action) =>
        new(async () => Result = await RunAsync(action));

    protected override void RefreshCapabilities()
    {
        CanExtendedControl = Supports(PrinterOperation.ExtendedControlReport);
        CanDiagnosticReport = Supports(PrinterOperation.DiagnosticReport);
        CanTaxRatesPeriod = Supports(PrinterOperation.TaxRatesPeriodReport);
        CanFmShortByDate = Supports(PrinterOperation.FmShortByDateReport);
        CanFmShortByNumber = Supports(PrinterOperation.FmShortByNumberReport);
        CanFmDetailedByDate = Supports(PrinterOperation.FmDetailedByDateReport);
        CanFmDetailedByNumber = Supports(PrinterOperation.FmDetailedByNumberReport);
        CanDailySums = Supports(PrinterOperation.DailySums);
        CanPaymentBreakdown = Supports(PrinterOperation.PaymentBreakdown);
        CanLastDocumentNumber = Supports(PrinterOperation.LastDocumentNumber);
        OnPropertyChanged(string.Empty);
    }
}
