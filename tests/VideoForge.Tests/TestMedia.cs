using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace VideoForge.Tests;

/// <summary>
/// Makes small media with ffmpeg's lavfi sources in a temp folder, and reads results back with ffprobe.
/// Before any test runs, stubs/ goes first on PATH (the aac_mf stand-in) and the per-user folder
/// is pointed at the temp folder through XDG_DATA_HOME.
/// </summary>
public static class TestMedia
{
    public static readonly string Dir = Directory.CreateTempSubdirectory("videoforge-tests-").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "ffmpeg")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/ffmpeg not found");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // GetFolderPath gives "" for a local application data folder that doesn't exist.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Dir, "userdata")).FullName);
    }

    /// <summary>Runs ffmpeg with the given input and codec arguments and returns the output's path.</summary>
    public static string Make(string fileName, string args)
    {
        var path = Path.Combine(Dir, fileName);
        Run("ffmpeg", $"-y -hide_banner -loglevel error {args} \"{path}\"");
        return path;
    }

    /// <summary>An H.264/AAC clip with a keyframe every second.</summary>
    public static string Clip(string fileName, double seconds, string extra = "") =>
        Make(fileName, $"-f lavfi -i testsrc=size=320x240:rate=25:duration={seconds.ToString(CultureInfo.InvariantCulture)} " +
                       $"-f lavfi -i sine=frequency=440:duration={seconds.ToString(CultureInfo.InvariantCulture)} " +
                       $"-c:v libx264 -preset ultrafast -pix_fmt yuv420p -g 25 -c:a aac {extra}");

    public static double Duration(string path) =>
        double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{path}\"").Trim(), CultureInfo.InvariantCulture);

    /// <summary>The streams as "type:codec" lines, e.g. "video:h264".</summary>
    public static string[] Streams(string path) =>
        Run("ffprobe", $"-v error -show_entries stream=codec_type,codec_name -of csv=p=0 \"{path}\"")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => string.Join(':', l.Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())).ToArray();

    /// <summary>ffprobe's value of one entry (e.g. "format_tags=title") as plain text.</summary>
    public static string ProbeEntry(string path, string entries) =>
        Run("ffprobe", $"-v error -show_entries {entries} -of default=nw=1:nk=1 \"{path}\"").Trim();

    public static string Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{exe} {args} failed: {stderr.Result}");
        return stdout;
    }
}
