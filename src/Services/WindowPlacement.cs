namespace VideoForge.Services;

/// <summary>
/// Saves the main window's position, size and maximized state, and puts them back at start.
/// </summary>
public static class WindowPlacement
{
    public static bool HasSaved(AppSettings settings) =>
        settings.WindowLeft.HasValue && settings.WindowTop.HasValue
        && settings.WindowWidth > 0 && settings.WindowHeight > 0;

    public static void Restore(Window window, AppSettings settings)
    {
        if (!HasSaved(settings)) return;
        window.Left = settings.WindowLeft!.Value;
        window.Top = settings.WindowTop!.Value;
        window.Width = settings.WindowWidth!.Value;
        window.Height = settings.WindowHeight!.Value;
        if (settings.WindowMaximized)
            window.WindowState = WindowState.Maximized;
    }

    public static void Save(Window window)
    {
        // Maximized (or minimized), the window's own bounds are not its normal ones.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.Width, window.Height)
            : window.RestoreBounds;
        var maximized = window.WindowState == WindowState.Maximized;
        AppSettings.Update(s =>
        {
            s.WindowLeft = bounds.Left;
            s.WindowTop = bounds.Top;
            s.WindowWidth = bounds.Width;
            s.WindowHeight = bounds.Height;
            s.WindowMaximized = maximized;
        });
    }
}
