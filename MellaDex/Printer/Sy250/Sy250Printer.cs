using MellaDex.Models;
using MellaDex.Printer.Pf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MellaDex.Printer.Sy250;

/// <summary>
/// Driver for the SY-250. It speaks the PF-550's receipt, report and cash commands; it differs only
/// where <see cref="Sy250Cmd"/> does: status as the ping, one FM report command by date and one by
/// number, the last fiscal record as the last document number, and no command for the operations
/// in <see cref="Unsupported"/> or for storno receipts, which it refuses.
/// </summary>
public class Sy250Printer : PfPrinter
{
    private static readonly HashSet<PrinterOperation> Unsupported =
    [
        PrinterOperation.DiagnosticReport,
        PrinterOperation.TaxRatesPeriodReport,
        PrinterOperation.DailySums,
        PrinterOperation.TaxRates,
        PrinterOperation.FreeRecords,
        PrinterOperation.DiagnosticInfo,
        PrinterOperation.PaymentBreakdown,
    ];

    public Sy250Printer(ILogger<Sy250Printer> logger, IOptions<AgentConfig> config, IEcrDevice ecr)
        : base(logger, config, ecr)
    { }

    public override bool Supports(PrinterOperation operation) => !Unsupported.Contains(operation);

    protected override EcrDeviceResult Ping() => Ecr.WriteCommand(Sy250Cmd.ReadStatus, "");

    public override void FmShortByDateReport(string startDate, string endDate) =>
        Execute(Sy250Cmd.FmReportByDate, startDate + "," + endDate);

    public override void FmDetailedByDateReport(string startDate, string endDate) =>
        Execute(Sy250Cmd.FmReportByDate, startDate + "," + endDate);

    public override void FmShortByNumberReport(int startNumber, int endNumber) =>
        Execute(Sy250Cmd.FmReportByNumber, $"{startNumber},{endNumber}");

    public override void FmDetailedByNumberReport(int startNumber, int endNumber) =>
        Execute(Sy250Cmd.FmReportByNumber, $"{startNumber},{endNumber}");

    public override int GetLastDocumentNumber()
    {
        var resp = Execute(Sy250Cmd.LastFiscalRecord);
        return int.Parse(resp.Data!.Split(',')[0].Trim(), Inv);
    }

    public override ReceiptOpenResult OpenStornoReceipt(int operatorCode, string password, int tillNumber) =>
        throw new FiscalPrinterException("Storno receipts are not available on the SY-250");

    public override void CloseStornoReceipt() =>
        throw new FiscalPrinterException("Storno receipts are not available on the SY-250");

    public override void PrintDiagnosticReport() => throw Refuse(PrinterOperation.DiagnosticReport);
    public override void TaxRatesPeriodReport(string startDate, string endDate) => throw Refuse(PrinterOperation.TaxRatesPeriodReport);
    public override DailySumsResult GetDailySums() => throw Refuse(PrinterOperation.DailySums);
    public override TaxRatesResult GetTaxRates() => throw Refuse(PrinterOperation.TaxRates);
    public override int GetFreeRecords() => throw Refuse(PrinterOperation.FreeRecords);
    public override DiagnosticResult GetDiagnosticInfo() => throw Refuse(PrinterOperation.DiagnosticInfo);
    public override PaymentBreakdownResult GetPaymentBreakdown() => throw Refuse(PrinterOperation.PaymentBreakdown);

    private static FiscalPrinterException Refuse(PrinterOperation operation) =>
        new($"{operation} is not available on the SY-250");
}
