/*
 * Base for the Synergy fiscal printer drivers: it owns the connection lifecycle, sends every
 * low-level command through the injected IEcrDevice, and turns transport and status failures into
 * FiscalPrinterException. Connect, Disconnect, Execute and ExecuteBytes all take the same one-slot
 * semaphore, so only one of them talks to the device at a time. Subclasses supply Ping and
 * ParseStatus. They build each high-level operation on Execute or ExecuteBytes. They may override
 * Supports and ValidateResponse. The static helpers format outgoing numbers and read fields out of
 * split response strings, returning 0 or "" instead of throwing on missing or malformed fields.
 */
using MellaDex.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Globalization;

namespace MellaDex.Printer;

/// <summary>
/// Shared base for Synergy ECR printer implementations.
/// Contains connection management and low-level command execution for the ICP-C3000 family.
/// Model-specific operations are implemented by subclasses.
/// </summary>
public abstract class SynergyPrinterBase : ISynergyPrinter
{
    protected readonly ILogger Logger;
    protected readonly AgentConfig Config;
    protected readonly IEcrDevice Ecr;
    /// <summary>
    /// Invariant culture shared by ParseDec and ParseInt, so a decimal point is always '.' whatever
    /// the host locale is.
    /// </summary>
    protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// One-slot gate serialising port open/close and every command exchange. SemaphoreSlim is not
    /// reentrant, so code already holding it must not call Connect, Disconnect, Execute or
    /// ExecuteBytes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    protected SynergyPrinterBase(ILogger logger, IOptions<AgentConfig> config, IEcrDevice ecr)
    {
        Logger = logger;
        // The options value is read once here, so later changes to the bound configuration do not
        // reach ComPort or BaudRate.
        Config = config.Value;
        Ecr = ecr;
    }

    // ------------------------------------------------------------------
    // Abstract: low-level ping & status – must be implemented by each model
    // ------------------------------------------------------------------

    /// <summary>Sends a ping command (each model uses a different command set).</summary>
    protected abstract EcrDeviceResult Ping();

    /// <summary>Parses the raw 6-byte status response into <see cref="PrinterStatus"/>.</summary>
    protected abstract PrinterStatus ParseStatus(byte[] statusBytes);

    // ------------------------------------------------------------------
    // Abstract: high-level operations (model-specific implementations)
    // ------------------------------------------------------------------

    public abstract PrinterStatus GetStatus();
    public abstract TransactionInfo GetTransactionStatus();
    public abstract ReceiptOpenResult OpenReceipt(int operatorCode, string password, int tillNumber);
    public abstract void RegisterSale(string description, string taxGroup, decimal price, decimal quantity, decimal? discountPercent = null, bool mkProduct = false);
    public abstract SubtotalResult Subtotal(bool print = false, bool display = false);
    public abstract PaymentResult Payment(decimal amount, char mode = 'P');
    public abstract ReceiptCloseResult CloseReceipt();
    public abstract ReceiptOpenResult OpenStornoReceipt(int operatorCode, string password, int tillNumber);
    public abstract void CloseStornoReceipt();
    public abstract DailyReportResult DailyZReport();
    public abstract void DailyXReport();
    public abstract void ExtendedControlReport();
    public abstract void PrintDiagnosticReport();
    public abstract void TaxRatesPeriodReport(string startDate, string endDate);
    public abstract void FmShortByDateReport(string startDate, string endDate);
    public abstract void FmShortByNumberReport(int startNumber, int endNumber);
    public abstract void FmDetailedByDateReport(string startDate, string endDate);
    public abstract void FmDetailedByNumberReport(int startNumber, int endNumber);
    public abstract DailySumsResult GetDailySums();
    public abstract TaxRatesResult GetTaxRates();
    public abstract int GetLastDocumentNumber();
    public abstract int GetFreeRecords();
    public abstract DiagnosticResult GetDiagnosticInfo();
    public abstract PaymentBreakdownResult GetPaymentBreakdown();
    public abstract void OpenCashDrawer(int pulseMs = 15);
    public abstract CashInOutResult CashInOut(decimal amount);

    // ------------------------------------------------------------------
    // Connection management
    // ------------------------------------------------------------------

    public bool IsConnected { get; private set; }

    /// <summary>Override to mark unsupported operations on specific models.</summary>
    public virtual bool Supports(PrinterOperation operation) => true;

    /// <summary>
    /// Makes up to six open-and-ping attempts. Each costs at least 500 ms after opening, plus 1000
    /// ms after a failure, so a dead printer takes at least about 9 seconds before the exception is
    /// thrown.
    /// </summary>
    public void Connect()
    {
        _gate.Wait();
        try
        {
            const int maxRetries = 6;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                Logger.LogInformation(
                    "Connecting to {Port} at {Baud} baud (attempt {Attempt}/{Max})...",
                    Config.ComPort, Config.BaudRate, attempt, maxRetries);

                // Always close first in case the port is stale from a previous attempt
                try { Ecr.ClosePort(); } catch { }
                // An exception from OpenPort is not caught inside the loop, so it leaves Connect
                // immediately without further attempts.
                Ecr.OpenPort();
                Thread.Sleep(500);

                try
                {
                    // Ping runs while _gate is held; given the non-reentrant gate, implementations
                    // are expected to use Ecr directly rather than Execute.
                    var result = Ping();
                    // Unknown is accepted as success as well as Ok, matching the rule HandleResult
                    // applies to command results.
                    if (result.ResultStatus == EcrResultCodes.Ok || result.ResultStatus == EcrResultCodes.Unknown)
                    {
                        IsConnected = true;
                        Logger.LogInformation(
                            "Printer connected on {Port} at {Baud} baud (attempt {Attempt})",
                            Config.ComPort, Config.BaudRate, attempt);
                        return;
                    }
                    else
                    {
                        Logger.LogWarning(
                            "Attempt {Attempt}: result status {Status}, retrying...",
                            attempt, result.ResultStatus);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Attempt {Attempt}: {Error}, retrying...", attempt, ex.Message);
                }

                // The port is closed after a failed attempt so the next iteration starts from a
                // fresh open.
                try { Ecr.ClosePort(); } catch { }
                Thread.Sleep(1000);
            }

            // Command 0, null status and code 0 mark a connection failure rather than a failed
            // printer command.
            throw new FiscalPrinterException(
                $"Printer on {Config.ComPort} did not respond after {maxRetries} attempts",
                0, null, 0);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// IsConnected is cleared only after ClosePort returns.
    /// </summary>
    public void Disconnect()
    {
        _gate.Wait();
        try
        {
            Ecr.ClosePort();
            IsConnected = false;
            Logger.LogInformation("Printer disconnected");
        }
        finally { _gate.Release(); }
    }

    // ------------------------------------------------------------------
    // Low-level command execution (called by subclasses)
    // ------------------------------------------------------------------

    private const int CommandRetries = 3;

    /// <summary>
    /// Sends one command with text data. Only a TimeoutReading result is retried, on attempts 1 and
    /// 2 after 200 ms. On the third attempt a timeout goes to HandleResult, which throws it as a
    /// failed result status. Each attempt may itself resend the frame several times inside the
    /// device's WriteCommand.
    /// </summary>
    protected EcrDeviceResult Execute(byte command, string data = "")
    {
        _gate.Wait();
        try
        {
            for (int attempt = 1; attempt <= CommandRetries; attempt++)
            {
                Logger.LogDebug("TX cmd=0x{Cmd:X2} data={Data} (attempt {A})",
                    command, data, attempt);

                // Any exception thrown by the device escapes without a retry; only a returned
                // timeout status is retried.
                var raw = Ecr.WriteCommand(command, data);

                // Retry on timeout
                if (raw.ResultStatus == EcrResultCodes.TimeoutReading && attempt < CommandRetries)
                {
                    Logger.LogWarning("cmd 0x{Cmd:X2} timeout (attempt {A}/{Max}), retrying...",
                        command, attempt, CommandRetries);
                    Thread.Sleep(200);
                    continue;
                }

                // Every non-timeout result, and the final attempt's result whatever it is, ends
                // here, where it is either returned or turned into an exception.
                return HandleResult(command, raw);
            }

            throw new FiscalPrinterException(
                $"Command 0x{command:X2} timed out after {CommandRetries} attempts",
                command, null, 0);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Same retry and error handling as Execute, but the payload is passed to the device as raw
    /// bytes instead of text.
    /// </summary>
    protected EcrDeviceResult ExecuteBytes(byte command, byte[] data)
    {
        _gate.Wait();
        try
        {
            for (int attempt = 1; attempt <= CommandRetries; attempt++)
            {
                Logger.LogDebug("TX cmd=0x{Cmd:X2} dataLen={Len} (attempt {A})",
                    command, data.Length, attempt);

                var raw = Ecr.WriteCommand(command, data);

                if (raw.ResultStatus == EcrResultCodes.TimeoutReading && attempt < CommandRetries)
                {
                    Logger.LogWarning("cmd 0x{Cmd:X2} timeout (attempt {A}/{Max}), retrying...",
                        command, attempt, CommandRetries);
                    Thread.Sleep(200);
                    continue;
                }

                return HandleResult(command, raw);
            }

            throw new FiscalPrinterException(
                $"Command 0x{command:X2} timed out after {CommandRetries} attempts",
                command, null, 0);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Checks run in a fixed order: transport result first, then the parsed status error flags,
    /// then the model-specific ValidateResponse. A command is returned only if it passes all three.
    /// </summary>
    private EcrDeviceResult HandleResult(byte command, EcrDeviceResult result)
    {
        // Status is parsed before the transport check, so the exception for a failed transfer
        // still carries a PrinterStatus built from the status bytes that came back.
        var status = ParseStatus(result.Status);
        Logger.LogDebug("RX cmd=0x{Cmd:X2} status={Status} data={Data}",
            command, status, result.Data);

        // Unknown passes as success here, just as in Connect.
        if (result.ResultStatus != EcrResultCodes.Ok && result.ResultStatus != EcrResultCodes.Unknown)
        {
            throw new FiscalPrinterException(
                $"Command 0x{command:X2} failed with result status {result.ResultStatus}",
                command, status, result.ResultStatus);
        }

        // Only these four flags make a command fail. Paper, cover, memory and overflow flags reach
        // the message only when one of them is also set. For example, HasGeneralError with NoPaper
        // gives "returned error: no paper", while HasGeneralError alone gives an empty detail.
        if (status.HasGeneralError || status.SyntaxError || status.InvalidCommand || status.CommandNotAllowed)
        {
            var errors = BuildErrorDetail(status);
            throw new FiscalPrinterException(
                $"Command 0x{command:X2} returned error: {errors}",
                command, status, 0);
        }

        // Runs only after the generic checks, so an override sees responses that have no transport
        // or general status error.
        ValidateResponse(command, result);
        return result;
    }

    /// <summary>Override in model-specific subclasses to validate command-specific responses.</summary>
    protected virtual void ValidateResponse(byte command, EcrDeviceResult result) { }

    /// <summary>
    /// Builds a comma-separated description of the set status flags in a fixed order. For example,
    /// SyntaxError plus IsCoverOpen yields "syntax error, cover open".
    /// </summary>
    private static string BuildErrorDetail(PrinterStatus s)
    {
        var errors = new List<string>();
        if (s.SyntaxError) errors.Add("syntax error");
        if (s.InvalidCommand) errors.Add("invalid command");
        if (s.CommandNotAllowed) errors.Add("command not allowed");
        if (s.SumOverflow) errors.Add("sum overflow");
        if (s.PrintMechanismFault) errors.Add("print mechanism fault");
        if (s.NoPaper) errors.Add("no paper");
        if (s.IsCoverOpen) errors.Add("cover open");
        if (s.RamCorruption) errors.Add("RAM corruption");
        if (s.FmWriteError) errors.Add("FM write error");
        if (s.IsFmFull) errors.Add("FM full");
        return string.Join(", ", errors);
    }

    // ------------------------------------------------------------------
    // Helper: format decimal with exactly 2 fraction digits
    // ------------------------------------------------------------------

    protected static string FormatPrice(decimal price) =>
        price.ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 2 gives "2", 1.5 gives "1.5", and 0.1234
    /// gives "0.123".
    /// </summary>
    protected static string FormatQuantity(decimal qty) =>
        qty.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns 0 when the index is past the end, the field is blank, or the text does not parse.
    /// NumberStyles.Any also accepts signs, group separators, currency symbols and exponents.
    /// </summary>
    protected static decimal ParseDec(string[] parts, int index)
    {
        if (index >= parts.Length || string.IsNullOrWhiteSpace(parts[index])) return 0;
        return decimal.TryParse(parts[index].Trim(), NumberStyles.Any, Inv, out var v) ? v : 0;
    }

    /// <summary>
    /// Same fallbacks as ParseDec. With NumberStyles.Any an integer field such as "5.00" parses to
    /// 5, while "5.5" fails and yields 0.
    /// </summary>
    protected static int ParseInt(string[] parts, int index)
    {
        if (index >= parts.Length || string.IsNullOrWhiteSpace(parts[index])) return 0;
        return int.TryParse(parts[index].Trim(), NumberStyles.Any, Inv, out var v) ? v : 0;
    }

    /// <summary>
    /// An index past the end yields an empty string rather than an exception; existing fields come
    /// back with surrounding whitespace removed.
    /// </summary>
    protected static string SafeIndex(string[] parts, int index)
    {
        if (index >= parts.Length) return "";
        return parts[index].Trim();
    }

    // ------------------------------------------------------------------
    // Dispose
    // ------------------------------------------------------------------

    public void Dispose()
    {
        // Repeat calls return at once, so Dispose may be called more than once.
        if (_disposed) return;
        _disposed = true;
        if (IsConnected)
        {
            // Errors from Disconnect are swallowed so that disposal always reaches the semaphore
            // cleanup.
            try { Disconnect(); } catch { }
        }
        // After this, any further Connect, Disconnect or Execute call fails because the gate can
        // no longer be waited on.
        _gate.Dispose();
    }
}
