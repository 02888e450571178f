/*
 * Implements the printer operations for this model on top of SynergyPrinterBase. Most methods
 * build a short comma-separated argument string and send it with Execute. They split the
 * comma-separated reply data into a result record through the base helpers ParseInt, ParseDec and
 * SafeIndex. Sales are the exception: RegisterSale assembles a raw byte payload and sends it with
 * ExecuteBytes. Status comes from the response's status bytes, not from its data, and
 * PfPrinterStatus parses them. Methods that return void send their command and ignore the reply
 * data.
 */
using System.Globalization;
using MellaDex.Models;
using MellaDex.Printer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MellaDex.Printer.Pf;

/// <summary>
/// Driver for the PF-550 / Synergy HS-SP fiscal printer.
///
/// The shared protocol plumbing lives in <see cref="SynergyPrinterBase"/>. This class owns
/// the PF-specific command set: 25-byte description cap, CP-1251 text and the
/// TAB-separated sale payload.
/// </summary>
public class PfPrinter : SynergyPrinterBase
{
    /// <summary>Receipt descriptions are capped at 25 bytes.</summary>
    private const int MaxDescriptionBytes = 25;

    public PfPrinter(
        ILogger<PfPrinter> logger,
        IOptions<AgentConfig> config,
        IEcrDevice ecr)
        : base(logger, config, ecr)
    { }

    // ── Wake-up ──────────────────────────────────────────────────────────────

    // A Diagnostic command (0x5A,"1") serves as the wake-up probe.
    protected override EcrDeviceResult Ping() => Ecr.WriteCommand(PfCmd.DiagnosticInfo, "1");

    // ── Status ───────────────────────────────────────────────────────────────

    protected override PrinterStatus ParseStatus(byte[] statusBytes) => PfPrinterStatus.Parse(statusBytes);

    public override PrinterStatus GetStatus()
    {
        // Only the status bytes of the response are used. PfPrinterStatus.Parse pads a short array
        // to six bytes before reading it.
        var resp = Execute(PfCmd.GetStatus);
        return PfPrinterStatus.Parse(resp.Status);
    }

    public override TransactionInfo GetTransactionStatus()
    {
        var resp = Execute(PfCmd.TransactionStatus);
        // An empty reply splits into a single empty field, so IsOpen is then false. A reply such
        // as "1,3,..." gives IsOpen true, and its second field goes to ParseInt for ItemCount.
        var parts = resp.Data.Split(',');
        return new TransactionInfo(
            IsOpen:        parts[0] == "1",
            ItemCount:     ParseInt(parts, 1),
            Amount:        ParseDec(parts, 2),
            TenderAmount:  ParseDec(parts, 3));
    }

    // ── Fiscal receipt operations ─────────────────────────────────────────────

    public override ReceiptOpenResult OpenReceipt(int operatorCode, string password, int tillNumber)
    {
        // With operator 1, password "1" and till 1 the argument is "1,1,1". The first two reply
        // fields become the ReceiptOpenResult.
        var cmd  = $"{operatorCode},{password},{tillNumber}";
        var resp = Execute(PfCmd.OpenFiscalReceipt, cmd);
        var data = resp.Data.Split(',');
        return new ReceiptOpenResult(ParseInt(data, 0), ParseInt(data, 1));
    }

    public override void RegisterSale(string description, string taxGroup, decimal price,
                                       decimal quantity, decimal? discountPercent = null, bool mkProduct = false)
    {
        // TaxGroupMapper turns the tax-group letter into the single byte that is placed directly
        // in the payload.
        var taxByte = TaxGroupMapper.GetTaxGroupByte(taxGroup);

        // The description is its own TAB-terminated field; the optional '@' marker,
        // the tax-group byte and "price*qty" follow it.
        var desc      = TruncateDescription(description);
        var priceText = FormatPrice(price);
        var qtyText   = FormatQuantity(quantity);
        var body      = priceText + "*" + qtyText;   // "price*qty"

        // A zero or null discount adds no field. A positive percent is sent negated: 10 becomes
        // ",-10.00". A negative percent is sent as a plus value: -5 becomes ",+5.00".
        if (discountPercent.HasValue && discountPercent.Value != 0)
        {
            var discountVal = -discountPercent.Value;          // negative = discount
            var sign = discountVal >= 0 ? "+" : "";
            body += "," + sign + discountVal.ToString("F2", Inv);
        }

        var descBytes  = TaxGroupMapper.TextToCp1251(desc);
        var bodyBytes  = TaxGroupMapper.TextToCp1251(body);
        var gtinExtra  = mkProduct ? 1 : 0;                    // '@' marker byte

        // desc · TAB · (optional '@') · tax-group byte · "price*qty[,±disc%]"
        var payload = new byte[descBytes.Length + 1 + gtinExtra + 1 + bodyBytes.Length];
        var i = 0;
        Array.Copy(descBytes, 0, payload, i, descBytes.Length); i += descBytes.Length;
        payload[i++] = 0x09;                                   // TAB — end of description

        if (mkProduct)
            payload[i++] = (byte)'@';

        payload[i++] = taxByte;                                // tax-group byte

        Array.Copy(bodyBytes, 0, payload, i, bodyBytes.Length);

        // Send the raw byte[] variant so the tax-group byte goes out unchanged
        // rather than through a string re-encoding.
        ExecuteBytes(PfCmd.RegisterSale, payload);
    }

    public override SubtotalResult Subtotal(bool print = false, bool display = false)
    {
        // The two flag characters are print, then display. Print true and display false gives
        // "10".
        var cmd  = (print ? '1' : '0') + (display ? '1' : '0').ToString();
        var resp = Execute(PfCmd.Subtotal, cmd);
        var d    = resp.Data.Split(',');
        return new SubtotalResult(ParseDec(d, 0), ParseDec(d, 1), ParseDec(d, 2),
                                   ParseDec(d, 3), ParseDec(d, 4));
    }

    public override PaymentResult Payment(decimal amount, char mode = 'P')
    {
        // The mode character, 'P' by default, comes before the formatted amount.
        var cmd  = mode + FormatPrice(amount);
        var resp = Execute(PfCmd.Payment, cmd);
        // Trimming keeps surrounding whitespace from being taken as the status character or as
        // part of the change field.
        var body = resp.Data.Trim();

        // First byte is the completion status; 'F' when the device returns nothing.
        char status = body.Length > 0 ? body[0] : 'F';

        // The remaining bytes carry the change amount.
        decimal change = 0;
        // Everything after the status character is read as integer cents. A remainder of "1250"
        // gives change 12.50, and text that fails to parse leaves change at 0.
        if (body.Length > 1)
        {
            var changePart = body[1..];
            if (decimal.TryParse(changePart, NumberStyles.Any, Inv, out var ch))
                change = ch / 100m;   // device returns integer cents; divide to decimal currency
        }

        return new PaymentResult(status, change);
    }

    public override ReceiptCloseResult CloseReceipt()
    {
        var resp = Execute(PfCmd.CloseFiscalReceipt);
        var d    = resp.Data.Split(',');
        return new ReceiptCloseResult(ParseInt(d, 0), ParseInt(d, 1));
    }

    // ── Storno ────────────────────────────────────────────────────────────────

    public override ReceiptOpenResult OpenStornoReceipt(int operatorCode, string password, int tillNumber)
    {
        var cmd  = $"{operatorCode},{password},{tillNumber}";
        var resp = Execute(PfCmd.OpenStornoReceipt, cmd);
        var data = resp.Data.Split(',');
        return new ReceiptOpenResult(ParseInt(data, 0), ParseInt(data, 1));
    }

    public override void CloseStornoReceipt() => Execute(PfCmd.CloseStornoReceipt);

    // ── Reports ───────────────────────────────────────────────────────────────

    public override DailyReportResult DailyZReport()
    {
        // One command serves the Z, X and extended control reports, and the single option argument
        // picks which. Only the Z variant's reply is parsed into a result.
        var resp = Execute(PfCmd.DailyFinancialReport, "0");
        var d    = resp.Data.Split(',');
        return new DailyReportResult(ParseInt(d, 0), ParseDec(d, 1), ParseDec(d, 2),
                                      ParseDec(d, 3), ParseDec(d, 4));
    }

    public override void DailyXReport()              => Execute(PfCmd.DailyFinancialReport, "2");
    public override void ExtendedControlReport()     => Execute(PfCmd.DailyFinancialReport, "3");
    public override void PrintDiagnosticReport()     => Execute(PfCmd.PrintDiagnostic);

    /// <summary>
    /// Both dates are passed through as given and joined with a comma. No date format is checked
    /// here.
    /// </summary>
    public override void TaxRatesPeriodReport(string startDate, string endDate) =>
        Execute(PfCmd.TaxRateChanges, startDate + "," + endDate);

    public override void FmShortByDateReport(string startDate, string endDate) =>
        Execute(PfCmd.FmShortByDate, startDate + "," + endDate);

    /// <summary>
    /// The number range is sent as "start,end".
    /// </summary>
    public override void FmShortByNumberReport(int startNumber, int endNumber) =>
        Execute(PfCmd.FmShortByNumber, $"{startNumber},{endNumber}");

    public override void FmDetailedByDateReport(string startDate, string endDate) =>
        Execute(PfCmd.FmDetailedByDate, startDate + "," + endDate);

    public override void FmDetailedByNumberReport(int startNumber, int endNumber) =>
        Execute(PfCmd.FmDetailedByNumber, $"{startNumber},{endNumber}");

    // ── Getters ───────────────────────────────────────────────────────────────

    public override DailySumsResult GetDailySums()
    {
        var resp = Execute(PfCmd.DailySums);
        var d    = resp.Data.Split(',');
        return new DailySumsResult(ParseDec(d, 0), ParseDec(d, 1), ParseInt(d, 2), ParseInt(d, 3));
    }

    public override TaxRatesResult GetTaxRates()
    {
        var resp = Execute(PfCmd.ReadTaxRates);
        var d    = resp.Data.Split(',');
        return new TaxRatesResult(ParseDec(d, 0), ParseDec(d, 1), ParseDec(d, 2), ParseDec(d, 3));
    }

    public override int GetLastDocumentNumber()
    {
        var resp = Execute(PfCmd.LastDocNumber);
        // Unlike the ParseInt helper, int.Parse throws a FormatException on an empty or
        // non-numeric reply.
        return int.Parse(resp.Data.Trim(), Inv);
    }

    public override int GetFreeRecords()
    {
        var resp = Execute(PfCmd.FreeRecords);
        // Only the first field of the reply is used.
        var data = resp.Data.Trim().Split(',');
        return int.Parse(data[0], Inv);
    }

    public override DiagnosticResult GetDiagnosticInfo()
    {
        // Uses the same command and argument as the wake-up Ping. The six reply fields are read
        // through SafeIndex.
        var resp = Execute(PfCmd.DiagnosticInfo, "1");
        var d    = resp.Data.Split(',');
        return new DiagnosticResult(SafeIndex(d, 0), SafeIndex(d, 1), SafeIndex(d, 2),
                                     SafeIndex(d, 3), SafeIndex(d, 4), SafeIndex(d, 5));
    }

    public override PaymentBreakdownResult GetPaymentBreakdown()
    {
        var resp = Execute(PfCmd.PaymentBreakdown);
        var d    = resp.Data.Split(',');
        return new PaymentBreakdownResult(ParseDec(d, 0), ParseDec(d, 1), ParseDec(d, 2),
                                           ParseDec(d, 3), ParseInt(d, 4), ParseInt(d, 5));
    }

    // ── Utility ───────────────────────────────────────────────────────────────

    public override void OpenCashDrawer(int pulseMs = 15)
    {
        // The pulse length, 15 by default, is sent as invariant-culture digits.
        Execute(PfCmd.OpenCashDrawer, pulseMs.ToString(Inv));
    }

    public override CashInOutResult CashInOut(decimal amount)
    {
        // The amount is formatted with the same FormatPrice used for sale prices and payments.
        var cmd  = FormatPrice(amount);
        var resp = Execute(PfCmd.CashInOut, cmd);
        var d    = resp.Data.Split(',');
        return new CashInOutResult(ParseInt(d, 0), ParseDec(d, 1), ParseDec(d, 2), ParseDec(d, 3));
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    /// <summary>
    /// Truncates a product description to the firmware's 25-byte cap.
    /// </summary>
    private static string TruncateDescription(string desc) =>
        TaxGroupMapper.TruncateToCp1251Bytes(desc, MaxDescriptionBytes);
}
