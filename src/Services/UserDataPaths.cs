namespace VideoForge.Services;

/// <summary>
/// The per-user folder that holds the settings file and the crash logs.
/// </summary>
public static class UserDataPaths
{
    public static string PerUserFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VideoForge");

    public static bool CanDeletePerUserFolder => Directory.Exists(PerUserFolder);

    /// <summary>
    /// Set once a delete was asked for, even when it failed: the program then exits without
    /// saving, so no save may write the folder again.
    /// </summary>
    public static bool IsDeleted { get; private set; }

    public static void DeletePerUserFolder()
    {
        IsDeleted = true;
        if (Directory.Exists(PerUserFolder))
            Directory.Delete(PerUserFolder, recursive: true);
    }
}
