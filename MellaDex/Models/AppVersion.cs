using System.Reflection;

namespace MellaDex.Models;

/// <summary>
/// The agent's own version (major.minor.build), sourced from the assembly version.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Computed once at type load; falls back to "0.0.0" when the assembly carries no version.
    /// </summary>
    public static string Current { get; } =
        typeof(AppVersion).Assembly.GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}"
            : "0.0.0";
}
