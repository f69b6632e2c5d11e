using System.Diagnostics;

namespace VideoForge.Services;

public static class BrowserLauncher
{
    /// <summary>Opens the address in the default browser; on failure the address is shown to copy.</summary>
    public static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            MessageBox.Show(Lang.Get("BrowserLaunchFailed", url), "VideoForge",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
