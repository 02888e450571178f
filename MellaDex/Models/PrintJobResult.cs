/*
 * Outcome of one job: success flag, fiscal number or error text, raw response, raw status bytes,
 * and a completion time that defaults to UTC creation time.
 */
namespace MellaDex.Models;

public class PrintJobResult
{
    public string JobId { get; set; } = "";
    public bool Success { get; set; }
    public string? FiscalNumber { get; set; }
    public string? ErrorMessage { get; set; }
    public string? RawResponse { get; set; }
    public DateTime CompletedAt { get; set; } = DateTime.UtcNow;

    // ── Status data ────────────────────────────────────────────────────────
    public byte[]? StatusBytes { get; set; }
}
