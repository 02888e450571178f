namespace MellaDex.Models;

/// <summary>
/// Human-readable labels for raw job status / document type values.
/// </summary>
public static class JobLabels
{
    /// <summary>
    /// Completed and failed jobs that have not been synced yet get a "pending sync" label;
    /// a synced failure gets "Failed".
    /// </summary>
    public static string Status(string status, bool synced) => status switch
    {
        "pending"   => "Pending",
        "printing"  => "Printing",
        "completed" => synced ? "Completed" : "Pending sync",
        "failed"    => synced ? "Failed" : "Failed · pending sync",
        _           => Humanize(status)
    };

    /// <summary>
    /// Unknown types fall back to Humanize, e.g. "cash_report_v" becomes "Cash report v".
    /// </summary>
    public static string DocumentType(string documentType) => documentType switch
    {
        "fiscal_receipt"       => "Fiscal receipt",
        "storno_receipt"       => "Storno receipt",
        "x_report"             => "X report",
        "z_report"             => "Z report",
        "extended_control"     => "Extended control report",
        "diagnostic"           => "Diagnostic report",
        "cash_report"          => "Cash report",
        "tax_rates_period"     => "Tax rates (period)",
        "fm_short_by_date"     => "FM short report (by date)",
        "fm_short_by_number"   => "FM short report (by number)",
        "fm_detailed_by_date"  => "FM detailed report (by date)",
        "fm_detailed_by_number"=> "FM detailed report (by number)",
        "cash_in"              => "Cash in",
        "cash_out"             => "Cash out",
        _                      => Humanize(documentType)
    };

    /// <summary>"fiscal_receipt" → "Fiscal receipt".</summary>
    public static string Humanize(string raw)
    {
        // Empty or whitespace input returns "" so spaced[0] below cannot go out of range.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var spaced = raw.Replace('_', ' ').Trim();
        // Only the first letter is uppercased; the rest keeps its case.
        return char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }
}
