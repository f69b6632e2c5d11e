/*
 * Writes a crash log whenever an exception reaches one of three global handlers: the UI
 * dispatcher, the app domain or the task scheduler's unobserved-task event. The handlers are
 * attached in OnStartup, and each passes a source label and the exception to WriteCrashLog.
 * WriteCrashLog saves one timestamped text file per call in the per-user crashes folder.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using VideoForge.Services;

namespace VideoForge;

public partial class App : Application
{
    /// <summary>
    /// Crash logs go in the per-user folder, which stays writable where the install folder is not.
    /// </summary>
    private static readonly string CrashDir = Path.Combine(UserDataPaths.PerUserFolder, "crashes");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Handled is never set, so WPF's default handling still follows the logging.
        DispatcherUnhandledException += (_, args) =>
        {
            WriteCrashLog("DispatcherUnhandledException", args.Exception);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception; the cast then yields null and only the
            // header is written.
            WriteCrashLog("AppDomain.UnhandledException (Terminating=" + args.IsTerminating + ")", args.ExceptionObject as Exception);
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteCrashLog("UnobservedTaskException", args.Exception);
        };
    }

    private static void WriteCrashLog(string source, Exception? ex)
    {
        try
        {
            Directory.CreateDirectory(CrashDir);
            // Milliseconds in the name keep crashes from the same second in separate files.
            var fname = $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log";
            var fpath = Path.Combine(CrashDir, fname);
            var sb = new StringBuilder();
            sb.AppendLine($"Time:    {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            sb.AppendLine($"Source:  {source}");
            sb.AppendLine($"Process: PID={Environment.ProcessId}, .NET={Environment.Version}");
            sb.AppendLine($"OS:      {Environment.OSVersion}");
            sb.AppendLine();
            // The loop walks the InnerException chain from the outermost exception inward.
            for (var x = ex; x != null; x = x.InnerException)
            {
                sb.AppendLine($"--- {x.GetType().FullName} ---");
                sb.AppendLine($"Message: {x.Message}");
                sb.AppendLine("StackTrace:");
                sb.AppendLine(x.StackTrace ?? "(none)");
                sb.AppendLine();
            }
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(fpath, sb.ToString(), new UTF8Encoding(false));
        }
        catch
        {
            // ignore - cannot log crashes
        }
    }
}
