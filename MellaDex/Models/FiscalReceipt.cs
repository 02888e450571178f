namespace MellaDex.Models;

public class FiscalReceipt
{
    /// <summary>
    /// Both operator fields default to "1" when the payload omits them.
    /// </summary>
    public string Id { get; set; } = "";
    public string OperatorCode { get; set; } = "1";
    public string OperatorPassword { get; set; } = "1";
    /// <summary>
    /// Both lists start empty rather than null, so callers can iterate without checks.
    /// </summary>
    public List<FiscalReceiptItem> Items { get; set; } = new();
    public List<FiscalPayment> Payments { get; set; } = new();

    /// <summary>Operator-entered reason for stornoing the sale (optional).</summary>
    public string? StornoReason { get; set; }

    /// <summary>Fiscal document number of the original sale (for storno).</summary>
    public string? StornoDocNumber { get; set; }

    /// <summary>Timestamp of the original sale (for storno).</summary>
    public DateTime? StornoDateTime { get; set; }

    /// <summary>Fiscal memory number of the printer that issued the original sale.</summary>
    public string? StornoFiscalMemoryNumber { get; set; }

    /// <summary>Unique transaction number (UNP) of the original sale.</summary>
    public string? StornoUniqueNumber { get; set; }
}
