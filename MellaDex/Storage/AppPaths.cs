using System;
using System.IO;

namespace MellaDex.Storage;

/// <summary>
/// Canonical locations for the service's data + log directories.
/// Overridable via the <c>TELMEMEX_FISCAL_DATA</c> environment variable so
/// the service can be reused in portable mode and during development
/// without code changes.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Root directory for all service state. Defaults to
    /// <c>%ProgramData%\DentareFiscal</c>.
    /// </summary>
    public static string DataRoot =>
        Environment.GetEnvironmentVariable("TELMEMEX_FISCAL_DATA")
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TelmemexFiscal");

    /// <summary>Full path to the persisted service configuration.</summary>
    public static string SettingsPath => Path.Combine(DataRoot, "appsettings.json");

    /// <summary>Full path to the SQLite job queue.</summary>
    public static string DatabasePath => Path.Combine(DataRoot, "data", "jobs.db");

    /// <summary>Full path to the Serilog rolling log directory.</summary>
    public static string LogsDir => Path.Combine(DataRoot, "logs");
}
