/*
 * Runs printer jobs that are not receipts: X and Z reports, fiscal memory reports by date or
 * number range, cash in and cash out, and a diagnostic print. ExecuteAsync saves a single "report"
 * checkpoint and parses the optional JSON payload for its report parameters. It then switches on
 * the lower-cased job type and calls exactly one printer method per case. Range and amount cases
 * check their parameters first and throw FiscalPrinterException when any are missing; the other
 * cases ignore the payload. Each handled case returns a successful PrintJobResult, some carrying
 * raw printer figures, while an unlisted type returns a failed result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MellaDex.Communication;
using MellaDex.Models;
using MellaDex.Printer;
using MellaDex.Storage;
using Microsoft.Extensions.Logging;

namespace MellaDex.Executor;

public class ReportExecutor
{
    private readonly ILogger<ReportExecutor> _logger;
    /// <summary>
    /// Every report case goes through this printer, and ExecuteAsync has no catch, so any exception
    /// from a printer call propagates to the caller.
    /// </summary>
    private readonly ISynergyPrinter _printer;
    private readonly CheckpointStore _checkpointStore;

    /// <summary>
    /// The names are matched case-insensitively here, and ExecuteAsync switches on the lower-case
    /// form, so a type that differs only in case runs as its listed name.
    /// </summary>
    private static readonly HashSet<string> ReportTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "diagnostic", "x_report", "z_report", "extended_control", "cash_report",
        "tax_rates_period", "fm_short_by_date", "fm_short_by_number",
        "fm_detailed_by_date", "fm_detailed_by_number", "cash_in", "cash_out"
    };

    /// <summary>
    /// Lets callers route a job here before running it, for example "Z_REPORT" returns true.
    /// ExecuteAsync does not check this itself, so a type outside the set falls through to the
    /// default case and returns a failure.
    /// </summary>
    public static bool IsReportType(string documentType) => ReportTypes.Contains(documentType);

    public ReportExecutor(
        ILogger<ReportExecutor> logger,
        ISynergyPrinter printer,
        CheckpointStore checkpointStore)
    {
        _logger = logger;
        _printer = printer;
        _checkpointStore = checkpointStore;
    }

    public async Task<PrintJobResult> ExecuteAsync(PrintJob job, CancellationToken ct)
    {
        // The id is parsed before the checkpoint is written, so a non-numeric id throws
        // FormatException and nothing is saved.
        var jobId = long.Parse(job.Id);

        // Report jobs are stateless — no checkpoint needed for execution,
        // but we save one at "report" phase for consistency
        await _checkpointStore.SaveAsync(jobId, "report", 0, 0);

        // A missing or unparsable payload yields null rather than an error, so rp can be null
        // here. The parameterless cases don't need it, and the validating cases then throw.
        var payload = DeserializePayload(job);
        var rp = payload?.ReportParams;

        _logger.LogInformation("Job {Id}: executing report type={Type}", job.Id, job.Type);

        // All twelve names in ReportTypes have a case here, so the default case is reached only
        // for types outside that set.
        switch (job.Type.ToLowerInvariant())
        {
            case "x_report":
                _printer.DailyXReport();
                _logger.LogInformation("Job {Id}: X report printed", job.Id);
                return Success(job.Id);

            case "z_report":
                var zResult = _printer.DailyZReport();
                _logger.LogInformation("Job {Id}: Z report done, closure #{Num}",
                    job.Id, zResult.ClosureNumber);
                // The closure number doubles as the fiscal number. RawResponse repeats it with the
                // four totals as comma-separated Key=Value pairs, e.g.
                // "Closure=12,TotalA=...,TotalD=...".
                return new PrintJobResult
                {
                    JobId = job.Id,
                    Success = true,
                    FiscalNumber = zResult.ClosureNumber.ToString(),
                    RawResponse = $"Closure={zResult.ClosureNumber},TotalA={zResult.TotalA},TotalB={zResult.TotalB},TotalC={zResult.TotalC},TotalD={zResult.TotalD}"
                };

            case "extended_control":
                _printer.ExtendedControlReport();
                _logger.LogInformation("Job {Id}: extended control report printed", job.Id);
                return Success(job.Id);

            case "cash_report":
                var breakdown = _printer.GetPaymentBreakdown();
                _logger.LogInformation("Job {Id}: cash report — Cash={Cash} Credit={Credit} Debit={Debit} Cheque={Cheque}",
                    job.Id, breakdown.Cash, breakdown.Credit, breakdown.Debit, breakdown.Cheque);
                // Unlike the Z report, no FiscalNumber is set here; the breakdown figures go only
                // into RawResponse.
                return new PrintJobResult
                {
                    JobId = job.Id,
                    Success = true,
                    RawResponse = $"Cash={breakdown.Cash},Credit={breakdown.Credit},Debit={breakdown.Debit},Cheque={breakdown.Cheque},Closure={breakdown.ClosureNumber},NextReceipt={breakdown.NextReceipt}"
                };

            case "tax_rates_period":
                // This throws before the printer is called when either date is missing, which is
                // what makes the null-forgiving dereferences below hold. The date strings are
                // passed on as given, with no format check.
                ValidateDateParams(rp, job.Id);
                _printer.TaxRatesPeriodReport(rp!.StartDate!, rp.EndDate!);
                _logger.LogInformation("Job {Id}: tax rates period report printed ({Start}-{End})",
                    job.Id, rp.StartDate, rp.EndDate);
                return Success(job.Id);

            case "fm_short_by_date":
                ValidateDateParams(rp, job.Id);
                _printer.FmShortByDateReport(rp!.StartDate!, rp.EndDate!);
                _logger.LogInformation("Job {Id}: FM short by date report printed ({Start}-{End})",
                    job.Id, rp.StartDate, rp.EndDate);
                return Success(job.Id);

            case "fm_short_by_number":
                // StartNumber and EndNumber are nullable, so the validator guarantees both have
                // values before .Value is read.
                ValidateNumberParams(rp, job.Id);
                _printer.FmShortByNumberReport(rp!.StartNumber!.Value, rp.EndNumber!.Value);
                _logger.LogInformation("Job {Id}: FM short by number report printed ({Start}-{End})",
                    job.Id, rp.StartNumber, rp.EndNumber);
                return Success(job.Id);

            case "fm_detailed_by_date":
                ValidateDateParams(rp, job.Id);
                _printer.FmDetailedByDateReport(rp!.StartDate!, rp.EndDate!);
                _logger.LogInformation("Job {Id}: FM detailed by date report printed ({Start}-{End})",
                    job.Id, rp.StartDate, rp.EndDate);
                return Success(job.Id);

            case "fm_detailed_by_number":
                ValidateNumberParams(rp, job.Id);
                _printer.FmDetailedByNumberReport(rp!.StartNumber!.Value, rp.EndNumber!.Value);
                _logger.LogInformation("Job {Id}: FM detailed by number report printed ({Start}-{End})",
                    job.Id, rp.StartNumber, rp.EndNumber);
                return Success(job.Id);

            case "cash_in":
                ValidateAmountParam(rp, job.Id);
                // Math.Abs makes the sign of the given amount irrelevant, so both 50 and -50 are
                // sent as 50.
                var cashInResult = _printer.CashInOut(Math.Abs(rp!.Amount!.Value));
                _logger.LogInformation("Job {Id}: cash in {Amount} — cash={Cash} servIn={In} servOut={Out}",
                    job.Id, Math.Abs(rp.Amount!.Value), cashInResult.CashSum, cashInResult.ServiceIn, cashInResult.ServiceOut);
                return new PrintJobResult
                {
                    JobId = job.Id,
                    Success = true,
                    RawResponse = $"ExitCode=P,CashSum={cashInResult.CashSum},ServIn={cashInResult.ServiceIn},ServOut={cashInResult.ServiceOut}"
                };

            case "cash_out":
                ValidateAmountParam(rp, job.Id);
                // The amount is forced negative, so the same CashInOut call that handles cash in
                // is given a negative value, and both 50 and -50 become -50.
                var cashOutAmount = -Math.Abs(rp!.Amount!.Value);
                var cashOutResult = _printer.CashInOut(cashOutAmount);
                _logger.LogInformation("Job {Id}: cash out {Amount} — cash={Cash} servIn={In} servOut={Out}",
                    job.Id, cashOutAmount, cashOutResult.CashSum, cashOutResult.ServiceIn, cashOutResult.ServiceOut);
                return new PrintJobResult
                {
                    JobId = job.Id,
                    Success = true,
                    RawResponse = $"ExitCode=P,CashSum={cashOutResult.CashSum},ServIn={cashOutResult.ServiceIn},ServOut={cashOutResult.ServiceOut}"
                };

            case "diagnostic":
                _printer.PrintDiagnosticReport();
                _logger.LogInformation("Job {Id}: diagnostic report printed", job.Id);
                return Success(job.Id);

            default:
                _logger.LogError("Job {Id}: unknown report type '{Type}'", job.Id, job.Type);
                // An unknown type fails softly with a result, whereas missing parameters above
                // throw an exception.
                return new PrintJobResult
                {
                    JobId = job.Id,
                    Success = false,
                    ErrorMessage = $"Unknown report type: {job.Type}"
                };
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static PrintJobResult Success(string jobId) => new()
    {
        JobId = jobId,
        Success = true
    };

    /// <summary>
    /// Empty strings count as missing, the same as null.
    /// </summary>
    private void ValidateDateParams(ReportParams? rp, string jobId)
    {
        if (rp == null || string.IsNullOrEmpty(rp.StartDate) || string.IsNullOrEmpty(rp.EndDate))
        {
            throw new FiscalPrinterException(
                $"Job {jobId}: report requires start_date and end_date in DDMMYY format");
        }
    }

    private void ValidateNumberParams(ReportParams? rp, string jobId)
    {
        if (rp == null || rp.StartNumber == null || rp.EndNumber == null)
        {
            throw new FiscalPrinterException(
                $"Job {jobId}: report requires start_number and end_number");
        }
    }

    private void ValidateAmountParam(ReportParams? rp, string jobId)
    {
        // Zero is rejected; after Math.Abs or negation it would still be zero, so it would be
        // neither a deposit nor a withdrawal.
        if (rp == null || rp.Amount == null || rp.Amount.Value == 0m)
        {
            throw new FiscalPrinterException(
                $"Job {jobId}: cash_in/cash_out requires a non-zero amount");
        }
    }

    private PrintJobMessage? DeserializePayload(PrintJob job)
    {
        // Returns null instead of throwing for an empty payload or invalid JSON; only the JSON
        // failure is logged.
        if (string.IsNullOrEmpty(job.RawPayload)) return null;
        try
        {
            return JsonSerializer.Deserialize<PrintJobMessage>(job.RawPayload, JsonOpts.Default);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize payload for job {Id}", job.Id);
            return null;
        }
    }
}
