/*
 * Shared drag-and-drop helpers that accept only file-list drops and bring the target's window
 * forward. Each path is checked, rejecting folders and any format the caller's predicate refuses,
 * and a localized warning lists the reasons. TakeSingleFile returns at most one path, while
 * TakeFiles passes every accepted path to a callback.
 */
using System.IO;
using System.Windows;

namespace VideoForge.Views;

public static class FileDrop
{
    private static void ActivateWindow(object dropTarget)
    {
        if (dropTarget is DependencyObject d)
            Window.GetWindow(d)?.Activate();
    }

    public static void OnDragOver(DragEventArgs e)
    {
        // Copy is offered only when the data carries a file list; anything else shows the no-drop
        // cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    public static string? TakeSingleFile(object dropTarget, DragEventArgs e, Func<string, bool> isSupported)
    {
        // The event is marked handled even when nothing usable was dropped.
        e.Handled = true;
        if (GetPaths(e) is not { Length: > 0 } paths)
            return null;

        ActivateWindow(dropTarget);

        // 2+ files: reject the whole drop rather than pick one silently.
        var reason = paths.Length > 1 ? "DropOneFileOnly" : RejectReason(paths[0], isSupported);
        if (reason == null)
            return paths[0];
        Warn([reason]);
        return null;
    }

    public static void TakeFiles(object dropTarget, DragEventArgs e, Func<string, bool> isSupported, Action<string[]> add)
    {
        e.Handled = true;
        if (GetPaths(e) is not { Length: > 0 } paths)
            return;

        ActivateWindow(dropTarget);

        // Supported ones go in; unsupported ones are BLOCKED and reported.
        var checks = paths.Select(p => (path: p, reason: RejectReason(p, isSupported))).ToList();
        var accepted = checks.Where(c => c.reason == null).Select(c => c.path).ToArray();
        if (accepted.Length > 0)
            add(accepted);

        var rejected = checks.Select(c => c.reason).OfType<string>().Distinct().ToList();
        if (rejected.Count > 0)
            Warn(rejected);
    }

    /// <summary>
    /// The folder check runs first, so the isSupported predicate is never called for a directory.
    /// </summary>
    private static string? RejectReason(string path, Func<string, bool> isSupported) =>
        Directory.Exists(path) ? "FolderNotSupported" : !isSupported(path) ? "UnsupportedFormat" : null;

    private static void Warn(IEnumerable<string> reasonKeys)
    {
        var body = string.Join("\n", reasonKeys.Select(k => Lang.Get(k)));
        MessageBox.Show(body, "VideoForge", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static string[]? GetPaths(DragEventArgs e) =>
        e.Data.GetData(DataFormats.FileDrop) as string[];
}
