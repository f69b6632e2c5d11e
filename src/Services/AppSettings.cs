using System.Text.Json;

namespace VideoForge.Services;

/// <summary>
/// User settings, kept as JSON in the per-user folder.
/// </summary>
public class AppSettings
{
    private static string FilePath => Path.Combine(UserDataPaths.PerUserFolder, "settings.json");

    public string Language { get; set; } = "en";
    /// <summary>Null means ffmpeg and ffprobe from PATH.</summary>
    public string? FfmpegDirectory { get; set; }
    /// <summary>Null means the file type's associated program.</summary>
    public string? MpcBePath { get; set; }

    // Window placement (normal-state bounds)
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        // After "Delete Settings and Exit" nothing is written again.
        if (UserDataPaths.IsDeleted) return;
        Directory.CreateDirectory(UserDataPaths.PerUserFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void Update(Action<AppSettings> change)
    {
        var settings = Load();
        change(settings);
        settings.Save();
    }
}
