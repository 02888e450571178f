/*
 * Names the one-byte command codes for the Pf printers, each commented with the ASCII character it
 * equals. The groups follow purpose, not value order. Every value in the class is distinct, so a
 * new code has to be checked against all groups.
 */
namespace MellaDex.Printer.Pf;

public static class PfCmd
{
    // Order / Payment commands
    public const byte OpenFiscalReceipt      = 0x30; // '0'
    /// <summary>
    /// Several sale codes share their values with Sy250Cmd: 0x30, 0x31, 0x33, 0x35 and 0x38.
    /// </summary>
    public const byte RegisterSale           = 0x31; // '1'
    public const byte Subtotal               = 0x33; // '3'
    public const byte RegisterSaleDisplay    = 0x34; // '4'
    public const byte Payment                = 0x35; // '5'
    public const byte CloseFiscalReceipt     = 0x38; // '8'
    public const byte RegisterArticleSale    = 0x3A; // ':'

    // Storno / Credit note commands
    public const byte OpenStornoReceipt      = 0x55; // 'U'
    public const byte CloseStornoReceipt     = 0x56; // 'V'

    // Report commands
    public const byte DailyFinancialReport     = 0x45; // 'E'
    /// <summary>
    /// 0x32 sits numerically between the sale commands 0x31 and 0x33, though it is grouped with the
    /// reports.
    /// </summary>
    public const byte TaxRateChanges           = 0x32; // '2'
    public const byte FmShortByDate            = 0x4F; // 'O'
    public const byte FmDetailedByDate         = 0x5E; // '^'
    public const byte FmShortByNumber          = 0x5F; // '_'
    public const byte FmDetailedByNumber       = 0x49; // 'I'

    // Info commands
    public const byte GetDateTime              = 0x3E; // '>'
    public const byte LastFiscalRecord         = 0x40; // '@'
    public const byte DailyNetSums             = 0x41; // 'A'
    public const byte DailySums                = 0x43; // 'C'
    public const byte FreeRecords              = 0x44; // 'D'
    public const byte GetStatus                = 0x4A; // 'J'
    public const byte TransactionStatus        = 0x4C; // 'L'
    public const byte DiagnosticInfo           = 0x5A; // 'Z'
    public const byte ReadTaxRates             = 0x61; // 'a'
    public const byte ReadTaxNumbers           = 0x63; // 'c'
    public const byte CurrentReceipt           = 0x67; // 'g'
    public const byte PaymentBreakdown         = 0x6E; // 'n'
    public const byte LastDocNumber            = 0x71; // 'q'
    public const byte FiscalRecordByNumber     = 0x72; // 'r'

    // Administrative commands
    public const byte CashInOut                = 0x46; // 'F'
    public const byte OpenCashDrawer           = 0x6A; // 'j'
    public const byte FeedPaper                = 0x2C; // ','
    public const byte CutPaper                 = 0x2D; // '-'
    public const byte SetHeader                = 0x2B; // '+'
    public const byte PrintDiagnostic          = 0x47; // 'G'
}
