/*
 * Saves settings through AppSettings.Update and reads them back with Load, expecting each update
 * to keep the fields set earlier. A file holding broken JSON loads as defaults, with language
 * "en". After DeletePerUserFolder, a later Update is expected not to recreate the folder.
 */
using VideoForge.Services;

namespace VideoForge.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsRoundTripThenDeleteKeepsTheFolderGone()
    {
        // The per-user folder must sit under the test media directory, so the test never touches
        // real user settings.
        Assert.StartsWith(TestMedia.Dir, UserDataPaths.PerUserFolder);

        AppSettings.Update(s => s.Language = "ja");
        Assert.Equal("ja", AppSettings.Load().Language);

        AppSettings.Update(s => { s.FfmpegDirectory = "/opt/ffmpeg/bin"; s.MpcBePath = "/opt/mpc-be64.exe"; });
        var loaded = AppSettings.Load();
        Assert.Equal(("ja", "/opt/ffmpeg/bin", "/opt/mpc-be64.exe"), (loaded.Language, loaded.FfmpegDirectory, loaded.MpcBePath));

        // Single() also checks that the folder holds exactly one file, the settings file.
        File.WriteAllText(Directory.GetFiles(UserDataPaths.PerUserFolder).Single(), "{ not json");
        Assert.Equal("en", AppSettings.Load().Language);

        Assert.True(UserDataPaths.CanDeletePerUserFolder);
        UserDataPaths.DeletePerUserFolder();
        Assert.False(Directory.Exists(UserDataPaths.PerUserFolder));
        AppSettings.Update(s => s.Language = "en");
        Assert.False(Directory.Exists(UserDataPaths.PerUserFolder));
    }
}
