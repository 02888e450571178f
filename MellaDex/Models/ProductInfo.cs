namespace MellaDex.Models;

/// <summary>
/// Static brand metadata for the setup wizard / tray About window. The one
/// dynamic value, the copyright, is exposed as a property so its year is
/// always current.
/// </summary>
public static class ProductInfo
{
    public const string ProductName = "Telmemex Fiscal Agent";
    public const string Tagline     = "Connects Telmemex to your fiscal printer";
    public const string Company     = "Galvavio DOOEL";
    public const string WebsiteUrl  = "https://saas.example";
    public const string SupportEmail = "support@saas.example";

    /// <summary>Empty: no support phone line is published.</summary>
    public const string SupportPhone = "";

    /// <summary>
    /// Read on each access from local time, so the year follows the clock.
    /// </summary>
    public static string Copyright => $"© {DateTime.Now.Year} {Company}. All rights reserved.";

    /// <summary>Direct dependencies and their licences.</summary>
    public static readonly IReadOnlyList<(string Name, string License)> OpenSourceComponents =
    [
        ("Velopack", "MIT"),
        ("Serilog", "Apache-2.0"),
        ("Microsoft.Extensions.Hosting", "MIT"),
        ("Microsoft.Data.Sqlite / SQLitePCLRaw", "MIT / Apache-2.0"),
        ("System.IO.Ports", "MIT"),
    ];
}
