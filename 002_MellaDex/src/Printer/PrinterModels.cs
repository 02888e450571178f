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
