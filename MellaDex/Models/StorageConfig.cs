namespace MellaDex.Models;

public class StorageConfig
{
    /// <summary>Absolute path to the SQLite database.</summary>
    public string DatabasePath { get; set; } = Storage.AppPaths.DatabasePath;
    /// <summary>
    /// Age in days after which stored records become eligible for purge.
    /// </summary>
    public int PurgeAfterDays { get; set; } = 30;
}
