namespace MellaDex.Printer;

/// <summary>
/// Snapshot returned by GetTransactionStatus and carried in RecoveryResult.
/// </summary>
public record TransactionInfo(
    bool IsOpen,
    int ItemCount,
    decimal Amount,
    decimal TenderAmount);

public record ReceiptOpenResult(int FiscalReceiptCount, int StornoReceiptCount);

/// <summary>Receipt subtotal and its part in each tax group, in hundredths.</summary>
public record SubtotalResult(decimal SubTotal, decimal TaxA, decimal TaxB, decimal TaxC, decimal TaxD);

/// <summary>'R' (paid, Amount is the change) or 'D' (Amount is the balance still due).</summary>
public record PaymentResult(char PaidCode, decimal Amount);

public record ReceiptCloseResult(int FiscalReceiptCount, int AllReceiptCount);

public record DailyReportResult(int ClosureNumber, decimal TotalA, decimal TotalB, decimal TotalC, decimal TotalD);

public record DailySumsResult(decimal Total, decimal StornoTotal, int FiscalCount, int StornoCount);

public record TaxRatesResult(decimal RateA, decimal RateB, decimal RateC, decimal RateD);

public record DiagnosticResult(string FwVersion, string FwDate, string Checksum, string Switches,
    string SerialNumber, string Country);

public record PaymentBreakdownResult(decimal Cash, decimal Credit, decimal Debit, decimal Cheque,
    int ClosureNumber, int NextReceipt);

public record CashInOutResult(int ExitCode, decimal CashSum, decimal ServiceIn, decimal ServiceOut);
