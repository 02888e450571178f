namespace MellaDex.Printer;

public record EcrDeviceResult(string? Data, string? Response, int ResultStatus, byte[]? Status);

/// <summary>
/// Implementations are disposable, so whoever creates one is responsible for disposing it.
/// </summary>
public interface ISynergyPrinter : IDisposable
{
    bool IsConnected { get; }

    void Connect();
    void Disconnect();
    PrinterStatus GetStatus();
    TransactionInfo GetTransactionStatus();
    ReceiptOpenResult OpenReceipt(int operatorCode, string password, int tillNumber);
    void RegisterSale(string description, string taxGroup, decimal price, decimal quantity,
        decimal? discountPercent = null, bool mkProduct = false);
    /// <summary>
    /// Both flags default to false, so a plain call neither prints nor displays the subtotal.
    /// </summary>
    SubtotalResult Subtotal(bool print = false, bool display = false);
    /// <summary>
    /// Callers that omit the mode send the character 'P'.
    /// </summary>
    PaymentResult Payment(decimal amount, char mode = 'P');
    ReceiptCloseResult CloseReceipt();
    ReceiptOpenResult OpenStornoReceipt(int operatorCode, string password, int tillNumber);
    void CloseStornoReceipt();

    DailyReportResult DailyZReport();
    void DailyXReport();
    void ExtendedControlReport();
    void PrintDiagnosticReport();
    /// <summary>
    /// Report dates travel as raw strings, and the interface enforces no format on them.
    /// </summary>
    void TaxRatesPeriodReport(string startDate, string endDate);
    void FmShortByDateReport(string startDate, string endDate);
    void FmShortByNumberReport(int startNumber, int endNumber);
    void FmDetailedByDateReport(string startDate, string endDate);
    void FmDetailedByNumberReport(int startNumber, int endNumber);

    DailySumsResult GetDailySums();
    TaxRatesResult GetTaxRates();
    int GetLastDocumentNumber();
    int GetFreeRecords();
    DiagnosticResult GetDiagnosticInfo();
    PaymentBreakdownResult GetPaymentBreakdown();

    /// <summary>
    /// Callers that omit the pulse width get 15 ms.
    /// </summary>
    void OpenCashDrawer(int pulseMs = 15);
    CashInOutResult CashInOut(decimal amount);

    /// <summary>
    /// True when the adapter has a native primitive for the operation.
    /// Adapters without a fiscal printer override this to <c>false</c> so
    /// that callers can refuse the request before doing any work.
    /// The default assumes every operation is supported by every adapter.
    /// </summary>
    bool Supports(PrinterOperation operation) => true;
}
