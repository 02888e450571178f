namespace MellaDex.Printer.Sy250;

/// <summary>
/// Command bytes for the Sy250 protocol; values overlap with PfCmd but meanings may differ, e.g.
/// 0x5E and 0x5F here are date and number FM reports.
/// </summary>
public static class Sy250Cmd
{
    // 0x30 — OpenFiscalReceipt
    public const byte OpenFiscalReceipt = 0x30;

    // 0x31 — SaleArticle
    public const byte RegisterSale = 0x31;

    // 0x33 — Subtotal
    public const byte Subtotal = 0x33;

    // 0x35 — Payment
    public const byte Payment = 0x35;

    // 0x38 — CloseFiscalReceipt
    public const byte CloseFiscalReceipt = 0x38;

    // 0x45 — Report (Z/X daily fiscal + financial)
    public const byte Report = 0x45;

    // 0x5E — FMReportByDate
    public const byte FmReportByDate = 0x5E;

    // 0x5F — FMReportByNumber
    public const byte FmReportByNumber = 0x5F;

    // 0x3D — SetDateTime
    public const byte SetDateTime = 0x3D;

    // 0x3E — ReadDateTime
    public const byte ReadDateTime = 0x3E;

    // 0x40 — FiscalRecordInfo
    public const byte LastFiscalRecord = 0x40;

    // 0x4A — ReadStatus
    public const byte ReadStatus = 0x4A;

    // 0x4C — ReadTransactionStatus
    public const byte TransactionStatus = 0x4C;

    // 0x46 — CashInCashOut
    public const byte CashInOut = 0x46;

    // 0x6A — OpenCashDrawer
    public const byte OpenCashDrawer = 0x6A;

    // 0x2F — DisplayTextUpper
    public const byte DisplayTextUpper = 0x2F;

    // 0x6B — Items
    public const byte Items = 0x6B;
}
