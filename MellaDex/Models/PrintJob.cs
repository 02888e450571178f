namespace MellaDex.Models;

public class PrintJob
{
    public string Id { get; set; } = "";

    /// <summary>
    /// The server's job identifier, used when reporting the result back;
    /// <see cref="Id"/> is the local one.
    /// </summary>
    public string RemoteId { get; set; } = "";

    public string Type { get; set; } = "";
    /// <summary>
    /// New jobs start as "pending" with a UTC creation time.
    /// </summary>
    public string Status { get; set; } = "pending";
    public int Attempts { get; set; }
    public FiscalReceipt? Receipt { get; set; }
    /// <summary>
    /// Kept as the raw server text alongside the parsed Receipt.
    /// </summary>
    public string? RawPayload { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
}
