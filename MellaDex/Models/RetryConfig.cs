/*
 * Retry limits: an attempt count plus a base delay and a maximum delay in milliseconds.
 */
namespace MellaDex.Models;

public class RetryConfig
{
    public int MaxAttempts { get; set; } = 3;
    public int BaseDelayMs { get; set; } = 1000;
    public int MaxDelayMs { get; set; } = 30000;
}
