/*
 * Drives the ffmpeg and ffprobe command-line tools to probe media, merge, mux and demux files, cut
 * ranges on keyframes, measure and normalize loudness, encode with optional GPU decoding and
 * scaling, and read or rewrite chapters. Most runs go through RunProcessAsync, which returns the
 * exit code with the captured stderr and stdout and can stream each stderr line to a callback; the
 * two capability tests start their own process instead. Long jobs first get a total duration from
 * GetDurationAsync or a MediaInfo, then turn ffmpeg's time= lines into percentages in
 * ReportTimeProgress. For peak-mode volume processing, the TruePeak measured by AnalyzeAsync must
 * be passed to ProcessVolumeAsync, and ParseEbur128Summary reads both measurements.
 * DetectScaleFiltersAsync must run before EncodeAsync for GPU scaling to be chosen, because
 * EncodeAsync only reads the AvailableScaleFilters it fills.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VideoForge.Models;

namespace VideoForge.Services;

public partial class FFmpegService
{
    /// <summary>
    /// Codec name that ffprobe reports for DVD LPCM audio; when GetVobAudioCodecArgsAsync sees it,
    /// the VOB merge re-encodes the audio instead of copying it.
    /// </summary>
    private const string PcmDvdCodec = "pcm_dvd";
    /// <summary>
    /// Used both as an encoder name passed to -c:a and as a codec name matched in the switch
    /// expressions of AudioExtensionForCodec and GetAudioEncoderArgs.
    /// </summary>
    private const string Pcm16Encoder = "pcm_s16le";
    private const string Pcm24Encoder = "pcm_s24le";
    /// <summary>
    /// Bit-depth threshold: samples deeper than this choose the 24-bit encoder. It is also the
    /// default when ffprobe reports no usable bit depth.
    /// </summary>
    private const int Pcm16MaxBitDepth = 16;

    /// <summary>
    /// Matches the integrated loudness line of the ebur128 summary, e.g. "I: -23.0 LUFS" captures
    /// -23.0. A non-numeric value such as -inf does not match, so the property is left unset.
    /// </summary>
    [GeneratedRegex(@"I:\s+(-?\d+\.?\d*)\s+LUFS")]
    private static partial Regex LufsRegex();

    /// <summary>
    /// The colon must follow LRA directly, so summary lines that put a word between LRA and the
    /// colon are not taken as the loudness range.
    /// </summary>
    [GeneratedRegex(@"LRA:\s+(-?\d+\.?\d*)\s+LU")]
    private static partial Regex LraRegex();

    /// <summary>
    /// Matches the true-peak value line, e.g. "Peak: -1.2 dBFS" captures -1.2.
    /// </summary>
    [GeneratedRegex(@"Peak:\s+(-?\d+\.?\d*)\s+dBFS")]
    private static partial Regex PeakRegex();

    /// <summary>
    /// Needs exactly two fractional digits, e.g. time=00:01:30.50 is 90.5 s. Lines showing N/A or a
    /// negative time do not match and produce no progress report.
    /// </summary>
    [GeneratedRegex(@"time=(\d{2}):(\d{2}):(\d{2})\.(\d{2})")]
    private static partial Regex TimeProgressRegex();

    /// <summary>
    /// Extensions are lower-case with a leading dot, because IsVideoFile lower-cases the extension
    /// before looking it up.
    /// </summary>
    public static readonly string[] VideoExtensions =
    {
        ".mp4", ".mkv", ".avi", ".mov", ".wmv",
        ".flv", ".webm", ".m4v", ".ts", ".mts", ".vob"
    };

    /// <summary>
    /// Compared the same way as VideoExtensions, in IsAudioFile.
    /// </summary>
    public static readonly string[] AudioExtensions =
    {
        ".wav", ".flac", ".aac", ".m4a", ".mp3",
        ".aif", ".aiff", ".ogg", ".opus"
    };

    // Vendor-priority filter groups; first working filter in group is used
    private static readonly Dictionary<HwVendor, (string Name, string Scale, string HwAccel)[]> VendorScaleFilters = new()
    {
        [HwVendor.Nvenc] = new[]
        {
            ("scale_cuda", "scale_cuda={0}:{1}", "-hwaccel cuda -hwaccel_output_format cuda")
        },
        [HwVendor.Amf] = new[]
        {
            ("vpp_amf", "vpp_amf=w={0}:h={1}", "-hwaccel d3d11va -init_hw_device d3d11va=dx11 -init_hw_device amf=amf@dx11 -filter_hw_device amf")
        },
        [HwVendor.Qsv] = new[]
        {
            ("scale_qsv", "scale_qsv=w={0}:h={1}", "-hwaccel qsv -hwaccel_output_format qsv")
        },
    };

    /// <summary>
    /// A bare tool name makes process start resolve the executable through PATH. Otherwise this
    /// holds a full path set by the constructor or SetPaths.
    /// </summary>
    private string _ffmpegPath;
    private string _ffprobePath;

    /// <summary>
    /// Filled by DetectScaleFiltersAsync. A null value means the vendor was tested and no filter
    /// worked; a missing key means it was never tested. EncodeAsync treats both cases the same way
    /// and falls back to CPU scaling.
    /// </summary>
    public Dictionary<HwVendor, (string Filter, string ScaleTemplate, string HwAccelArgs)?> AvailableScaleFilters { get; } = new();

    public FFmpegService(string? ffmpegPath = null, string? ffprobePath = null)
    {
        // Null arguments fall back to the bare names, so the tools are looked up on PATH.
        _ffmpegPath = ffmpegPath ?? "ffmpeg";
        _ffprobePath = ffprobePath ?? "ffprobe";
    }

    /// <summary>
    /// Null while the default PATH lookup is in use. A configured path with no directory part gives
    /// an empty string instead.
    /// </summary>
    public string? FfmpegDirectory =>
        _ffmpegPath != "ffmpeg" ? Path.GetDirectoryName(_ffmpegPath) : null;

    /// <summary>
    /// Always sets both tool paths together, so ffmpeg and ffprobe come from the same place.
    /// </summary>
    public void SetPaths(string? directory)
    {
        // A null or empty directory restores PATH lookup for both tools.
        if (string.IsNullOrEmpty(directory))
        {
            _ffmpegPath = "ffmpeg";
            _ffprobePath = "ffprobe";
        }
        else
        {
            // Appends Windows executable file names to the given directory.
            _ffmpegPath = Path.Combine(directory, "ffmpeg.exe");
            _ffprobePath = Path.Combine(directory, "ffprobe.exe");
        }
    }

    public static bool IsVideoFile(string path)
    {
        // The extension includes the dot, and a path without one yields an empty string, which
        // matches no entry and returns false.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return VideoExtensions.Contains(ext);
    }

    public static bool IsAudioFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return AudioExtensions.Contains(ext);
    }

    /// <summary>
    /// Compares case-insensitively in place, with no lower-cased copy.
    /// </summary>
    public static bool IsVobFile(string path) =>
        Path.GetExtension(path).Equals(".vob", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs ffprobe once with JSON output and builds a MediaInfo from the container section plus
    /// the first video stream and the first audio stream.
    /// </summary>
    public async Task<MediaInfo> ProbeAsync(string filePath, CancellationToken ct = default)
    {
        var args = $"-v quiet -print_format json -show_format -show_streams \"{filePath}\"";
        var (exitCode, stderr, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);

        // A nonzero exit throws with the last three stderr lines. With -v quiet the stderr text
        // may be empty.
        if (exitCode != 0)
            throw new InvalidOperationException($"ffprobe failed (exit {exitCode}): {GetLastLines(stderr)}");

        // JsonDocument rents pooled buffers, so it is disposed when the method returns.
        using var doc = JsonDocument.Parse(stdout);
        var root = doc.RootElement;

        var info = new MediaInfo { FilePath = filePath };

        // Format
        if (root.TryGetProperty("format", out var format))
        {
            // ffprobe can report a comma-separated list of demuxer names here, and it is stored as
            // given.
            info.ContainerFormat = format.TryGetProperty("format_name", out var fn) ? fn.GetString() ?? "" : "";

            // ffprobe writes duration as a JSON string. It is parsed with the invariant culture; a
            // missing or unparsable value leaves Duration at its default.
            if (format.TryGetProperty("duration", out var dur) &&
                double.TryParse(dur.GetString(), System.Globalization.CultureInfo.InvariantCulture, out var secs))
            {
                info.Duration = TimeSpan.FromSeconds(secs);
            }
        }

        // Streams
        if (root.TryGetProperty("streams", out var streams))
        {
            // HasVideo and a non-empty AudioCodec act as "already taken" flags, so only the first
            // stream of each kind fills the fields.
            foreach (var stream in streams.EnumerateArray())
            {
                var codecType = stream.TryGetProperty("codec_type", out var type) ? type.GetString() : "";

                // Later video streams are skipped once the first one has filled the video fields.
                if (codecType == "video" && !info.HasVideo)
                {
                    info.HasVideo = true;
                    info.VideoCodec = stream.TryGetProperty("codec_name", out var vc) ? vc.GetString() ?? "" : "";
                    // Width and height are JSON numbers, so they are read directly rather than
                    // parsed from strings.
                    info.Width = stream.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
                    info.Height = stream.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
                    info.FieldOrder = stream.TryGetProperty("field_order", out var fo)
                        ? fo.GetString() ?? "" : "";

                    // r_frame_rate is a rational string, such as "25/1" or "30000/1001".
                    if (stream.TryGetProperty("r_frame_rate", out var fr))
                    {
                        var frStr = fr.GetString() ?? "";
                        // Convert fractional to decimal: "30000/1001" → "29.97"
                        if (frStr.Contains('/'))
                        {
                            var parts = frStr.Split('/');
                            // "30000/1001" becomes 29.97 through F2 formatting. A zero
                            // denominator, as in "0/0", is skipped and FrameRate keeps its
                            // default.
                            if (double.TryParse(parts[0], out var n) && double.TryParse(parts[1], out var d) && d > 0)
                                info.FrameRate = $"{n / d:F2}";
                        }
                        else
                        {
                            info.FrameRate = frStr;
                        }
                    }

                    // Stream bit_rate is a string. If it is absent or unparsable, VideoBitrate
                    // keeps its default.
                    if (stream.TryGetProperty("bit_rate", out var bitrate) &&
                        long.TryParse(bitrate.GetString(), out var vBitrate))
                    {
                        info.VideoBitrate = vBitrate;
                    }
                }
                else if (codecType == "audio" && string.IsNullOrEmpty(info.AudioCodec))
                {
                    // Setting AudioCodec to an empty string when codec_name is missing leaves the
                    // guard open, so a later audio stream can still fill these fields.
                    info.AudioCodec = stream.TryGetProperty("codec_name", out var ac) ? ac.GetString() ?? "" : "";

                    if (stream.TryGetProperty("bit_rate", out var abr) && int.TryParse(abr.GetString(), out var aBitrate))
                        info.AudioBitrate = aBitrate;

                    if (stream.TryGetProperty("sample_rate", out var sr) && int.TryParse(sr.GetString(), out var sampleRate))
                        info.SampleRate = sampleRate;

                    // Channels is a JSON number and defaults to 0 when absent.
                    info.Channels = stream.TryGetProperty("channels", out var ch) ? ch.GetInt32() : 0;
                }
            }
        }

        // Fallback for DVD VOB: extract audio bitrate from format level when stream bit_rate is missing
        if (info.AudioBitrate == 0 && !info.HasVideo)
        {
            // Runs only when no video stream was seen and the audio stream gave no bitrate, so the
            // container's overall bitrate is taken as the audio bitrate.
            if (root.TryGetProperty("format", out var fmt) &&
                fmt.TryGetProperty("bit_rate", out var fmtBr) &&
                int.TryParse(fmtBr.GetString(), out var fmtBitrate))
            {
                info.AudioBitrate = fmtBitrate;
            }
        }

        return info;
    }

    /// <summary>
    /// Merges multiple files with stream copy (no re-encoding).
    /// Reports progress 0-100 based on the total duration.
    /// </summary>
    public async Task<string> MergeAsync(
        IReadOnlyList<string> inputPaths, string outputPath,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Compute total duration to derive 0-100 progress from time= lines
        var totalSeconds = 0.0;
        // Each input is probed separately. A failed probe adds 0, and a zero total makes
        // ReportTimeProgress report nothing until the final 100.
        foreach (var p in inputPaths)
            totalSeconds += await GetDurationAsync(p, ct);

        // DVD VOB: use the concat: protocol with audio codec normalization
        if (inputPaths.All(IsVobFile))
        {
            // The concat: protocol joins the VOB files byte by byte into one MPEG program stream,
            // instead of demuxing each file separately.
            var concatInput = "concat:" + string.Join("|", inputPaths);
            // Audio handling is decided from the first VOB only and applied to the whole joined
            // stream.
            var audioArgs = await GetVobAudioCodecArgsAsync(inputPaths[0], ct);
            // fflags genpts: force timestamp regeneration to fix non-monotonic DTS across VOB boundaries
            // No fflags discardcorrupt: let FFmpeg decode and skip corrupt frames naturally
            var args = $"-fflags +genpts -i \"{concatInput}\" -map 0:v -map 0:a {audioArgs} -y \"{outputPath}\"";
            // Each stderr line is parsed for time= and converted to a percentage of the summed
            // input durations.
            var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, args,
                onStdErrLine: line => ReportTimeProgress(line, totalSeconds, progress), ct: ct);

            if (exitCode != 0)
                throw new InvalidOperationException("Merge failed: " + GetLastLines(stderr));

            // Reports 100 explicitly, because the last time= line seldom lands exactly on the
            // total.
            progress?.Report(100);
            return outputPath;
        }

        // General case: concat demuxer with stream copy
        var listFile = Path.Combine(Path.GetTempPath(), $"videoforge_concat_{Environment.ProcessId}.txt");
        // The list file name is derived from the process id and placed in the temp folder. The
        // finally block removes it whether the merge succeeds or not.
        try
        {
            // Follows the concat demuxer's quoting rules: backslashes become slashes, and each
            // single quote becomes '\'' (close, escaped quote, reopen). For example, C:\a'b.mp4 is
            // written as file 'C:/a'\''b.mp4'.
            var lines = inputPaths.Select(p => $"file '{p.Replace("\\", "/").Replace("'", "'\\''")}'");
            await File.WriteAllLinesAsync(listFile, lines, ct);

            // -safe 0 allows absolute paths in the list. -c copy joins without re-encoding, so the
            // inputs need matching stream layouts and codec parameters.
            var args = $"-f concat -safe 0 -i \"{listFile}\" -c copy -y \"{outputPath}\"";
            var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, args,
                onStdErrLine: line => ReportTimeProgress(line, totalSeconds, progress), ct: ct);

            if (exitCode != 0)
                throw new InvalidOperationException("Merge failed: " + GetLastLines(stderr));

            progress?.Report(100);
            return outputPath;
        }
        finally
        {
            // Deletion errors are swallowed so that any exception from the merge itself is the one
            // that propagates.
            try { File.Delete(listFile); } catch { }
        }
    }

    /// <summary>
    /// Reads codec_name of audio stream in a VOB. If DVD LPCM (pcm_dvd),
    /// returns pcm_s24le/pcm_s16le re-encode args to avoid concat header corruption at DVD cell boundaries.
    /// Other codecs return "-c copy".
    /// </summary>
    private async Task<string> GetVobAudioCodecArgsAsync(string vobPath, CancellationToken ct)
    {
        // Asks only for the first audio stream's codec and raw bit depth, printed as key=value
        // lines.
        var probeArgs = $"-v quiet -select_streams a:0 -show_entries stream=codec_name,bits_per_raw_sample " +
            $"-of default=noprint_wrappers=1:nokey=0 \"{vobPath}\"";
        // The exit code is ignored. A failed probe gives empty stdout, which leaves codec empty
        // and results in a plain stream copy.
        var (_, _, stdout) = await RunProcessAsync(_ffprobePath, probeArgs, ct: ct);

        var codec = "";
        var bitDepth = Pcm16MaxBitDepth;
        // Trimming each key and value below also removes the \r that precedes \n in CRLF output.
        foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first '=' only, so a value that itself contains '=' stays whole.
            var kv = line.Split('=', 2);
            if (kv.Length != 2) continue;
            var key = kv[0].Trim();
            var val = kv[1].Trim();
            if (key == "codec_name") codec = val;
            else if (key == "bits_per_raw_sample" && int.TryParse(val, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var bd)) bitDepth = bd;
        }

        // For example, pcm_dvd with 24 or 20 bits gives "-c:v copy -c:a pcm_s24le", while 16 bits
        // or an unreadable depth gives pcm_s16le. Any other codec gives "-c copy".
        return codec == PcmDvdCodec ? $"-c:v copy -c:a {(bitDepth > Pcm16MaxBitDepth ? Pcm24Encoder : Pcm16Encoder)}" : "-c copy";
    }

    /// <summary>
    /// Merges video and audio without re-encoding the video.
    /// Takes the first video stream and the first audio stream of the audio file.
    /// </summary>
    public async Task MuxAsync(
        string videoPath, string audioPath, string outputPath,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Progress is measured against the video file's duration only.
        var totalSeconds = await GetDurationAsync(videoPath, ct);
        // The extension is lower-cased first, so ".MP4" also selects the AAC branch. aac_mf is
        // ffmpeg's Media Foundation AAC encoder.
        var audioCodec = Path.GetExtension(outputPath).ToLowerInvariant() == ".mp4"
            ? "-c:a aac_mf -b:a 320k"  // MP4 doesn't support FLAC, transcode to AAC
            : "-c:a copy";             // MKV (and others) copy directly
        // Takes the first video stream from input 0 and the first audio stream from input 1. All
        // other streams, including the video file's own audio, are left out.
        var args = $"-i \"{videoPath}\" -i \"{audioPath}\" -map 0:v:0 -map 1:a:0 -c:v copy {audioCodec} -y \"{outputPath}\"";

        var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, args,
            onStdErrLine: line => ReportTimeProgress(line, totalSeconds, progress), ct: ct);

        // Failure throws with the last three stderr lines. A partial output file may be left
        // behind; DeleteIncompleteFile exists for removing one.
        if (exitCode != 0)
            throw new InvalidOperationException("Mux failed: " + GetLastLines(stderr));

        progress?.Report(100);
    }

    /// <summary>
    /// Returns the file extension to use when copying a single audio stream from source.
    /// Lossless/intermediate codecs map to .wav for maximum editor compatibility.
    /// </summary>
    public static string AudioExtensionForCodec(string codec) =>
        codec.ToLowerInvariant() switch
        {
            "aac"    => ".m4a",
            "mp3"    => ".mp3",
            "opus"   => ".opus",
            "vorbis" => ".ogg",
            "flac"   => ".flac",
            "ac3"    => ".ac3",
            "eac3"   => ".eac3",
            "alac"   => ".m4a",
            // LPCM / intermediate → WAV
            Pcm16Encoder or "pcm_s16be" or Pcm24Encoder or "pcm_s32le" or "pcm_f32le" => ".wav",
            _ => ".mka",  // Matroska audio-only container as a safe fallback
        };

    /// <summary>
    /// Extracts the first audio track from a video/DVD title.
    /// format: "wav" → PCM 16-bit conversion, anything else → stream copy (native codec).
    /// </summary>
    public async Task DemuxAudioAsync(
        string videoPath, string outputPath, string format,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The video file's duration is used as the progress total, even though only audio is
        // written.
        var totalSeconds = await GetDurationAsync(videoPath, ct);
        // PCM 16-bit conversion when WAV is requested; stream copy otherwise
        var audioCodec = format == "wav" ? $"-c:a {Pcm16Encoder}" : "-c:a copy";
        // -vn drops the video and only the first audio stream is kept. With stream copy, the
        // container implied by outputPath must accept the source codec, which
        // AudioExtensionForCodec helps choose.
        var args = $"-i \"{videoPath}\" -map 0:a:0 -vn {audioCodec} -y \"{outputPath}\"";

        var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, args,
            onStdErrLine: line => ReportTimeProgress(line, totalSeconds, progress), ct: ct);

        if (exitCode != 0)
            throw new InvalidOperationException("Demux failed: " + GetLastLines(stderr));

        progress?.Report(100);
    }

    /// <summary>
    /// Returns the nearest keyframe time at or before the given time.
    /// </summary>
    public async Task<double> FindKeyframeBeforeAsync(
        string filePath, double targetSeconds, CancellationToken ct = default)
    {
        // Windows grow in size. When a short look-back finds no keyframe, a longer span before the
        // target is probed, up to three ffprobe runs in total.
        int[] windowsSeconds = [20, 60, 180];

        foreach (var window in windowsSeconds)
        {
            // The window start is clamped at 0. For example, a target of 100 with a 20-second
            // window reads 80.000 to 100.001.
            var intervalStart = Math.Max(0, targetSeconds - window).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            // One extra millisecond lets a keyframe exactly at the target survive rounding to
            // three decimals.
            var intervalEnd = (targetSeconds + 0.001).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

            // -skip_frame nokey: only keyframes are decoded
            // -read_intervals start%end: limit reading to the search window
            var args = $"-v quiet -select_streams v:0 -skip_frame nokey -show_entries frame=best_effort_timestamp_time " +
                $"-of csv=p=0 -read_intervals {intervalStart}%{intervalEnd} \"{filePath}\"";
            // The exit code is ignored. A failed run simply yields no keyframes, and the loop
            // moves on to the next window.
            var (_, _, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);
            var keyframes = ParseKeyframeTimes(stdout);

            // Last keyframe at or before target
            var best = keyframes.Where(t => t <= targetSeconds + 0.001).DefaultIfEmpty(-1).Last();
            if (best >= 0)
                return best;
            // Once the window already reaches back to 0, larger windows cannot add anything. For
            // example, a target of 15 with nothing found in 0–15.001 stops here and returns 0.
            if (targetSeconds - window <= 0)
                break;
        }

        // With no keyframe found, the start of the file is returned.
        return 0; // fallback: beginning
    }

    /// <summary>
    /// Returns the nearest keyframe time at or after the given time.
    /// </summary>
    public async Task<double> FindKeyframeAfterAsync(
        string filePath, double targetSeconds, double duration, CancellationToken ct = default)
    {
        // Same widening windows as the backward search, but probing forward from the target.
        int[] windowsSeconds = [20, 60, 180];

        foreach (var window in windowsSeconds)
        {
            // The window starts exactly at the target; the 1 ms tolerance is applied in the filter
            // below instead.
            var intervalStart = targetSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            // The end is clamped to the given duration. For example, a target of 590 in a
            // 600-second file reads 590 to 600 on the first pass.
            var intervalEnd = Math.Min(targetSeconds + window, duration).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

            // -skip_frame nokey single ffprobe probe
            var args = $"-v quiet -select_streams v:0 -skip_frame nokey -show_entries frame=best_effort_timestamp_time " +
                $"-of csv=p=0 -read_intervals {intervalStart}%{intervalEnd} \"{filePath}\"";
            var (_, _, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);
            var keyframes = ParseKeyframeTimes(stdout);

            // First keyframe at or after target
            var best = keyframes.Where(t => t >= targetSeconds - 0.001).DefaultIfEmpty(-1).First();
            if (best >= 0)
                return best;
            // Stops widening once the window already reaches the end of the file.
            if (targetSeconds + window >= duration)
                break;
        }

        // With no keyframe found, the file's end is returned, so the extract runs to the end.
        return duration; // fallback: end
    }

    /// <summary>
    /// Turns csv=p=0 output into a list of seconds. Lines such as "12.345," lose the trailing
    /// comma, and lines that do not parse, such as N/A, are skipped.
    /// </summary>
    private static List<double> ParseKeyframeTimes(string output)
    {
        var times = new List<double>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim().TrimEnd(',');
            if (double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t))
                times.Add(t);
        }
        return times;
    }

    /// <summary>
    /// Extracts a range with keyframe snapping. Returns the output file path.
    /// </summary>
    public async Task<string> ExtractAsync(
        string inputPath, double startSeconds, double endSeconds,
        string outputPath, double duration,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        progress?.Report(Lang.Get("DetectingKeyframes"));
        // The start snaps earlier and the end snaps later, so the copied range covers the request.
        // For example, a request of 65–70 with keyframes at 60 and 72 copies 60–72.
        var kfStart = await FindKeyframeBeforeAsync(inputPath, startSeconds, ct);
        var kfEnd = await FindKeyframeAfterAsync(inputPath, endSeconds, duration, ct);

        progress?.Report(Lang.Get("Extracting", SecondsToTime(kfStart), SecondsToTime(kfEnd)));

        var ssArg = kfStart.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        // -t is a duration, not an end time: 72 − 60 gives 12.000.
        var tArg = (kfEnd - kfStart).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

        // Placing -ss before -i seeks on the input. Because of stream copy, the cut can only start
        // cleanly on the keyframe found above. -avoid_negative_ts 1 shifts timestamps so that none
        // are negative.
        var args = $"-ss {ssArg} -t {tArg} -i \"{inputPath}\" -c copy -avoid_negative_ts 1 -y \"{outputPath}\"";
        var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, args, ct: ct);

        if (exitCode != 0)
            throw new InvalidOperationException("Extract failed: " + GetLastLines(stderr));

        progress?.Report(Lang.Get("ExtractComplete"));
        return outputPath;
    }

    /// <summary>
    /// Analyzes loudness using ebur128 filter with peak=true.
    /// Returns integrated LUFS, LRA, and true peak in dBFS.
    /// </summary>
    public async Task<AudioAnalysis> AnalyzeAsync(
        string filePath, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Progress here is two status texts only. With -nostats, ffmpeg prints no time= lines, and
        // no line callback is passed.
        progress?.Report(Lang.Get("Analyzing"));

        // -probesize 32768: limit input size probe
        // -analyzeduration 0: disable stream analysis pass
        // -threads N: allow multi-threaded decoding
        var args = $"-nostdin -nostats -hide_banner -probesize 32768 -analyzeduration 0 " +
            $"-vn -i \"{filePath}\" -map 0:a:0 -threads {Environment.ProcessorCount} " +
            $"-af ebur128=peak=true:framelog=quiet -f null -";

        // The whole stderr is buffered, because the ebur128 summary appears only at the end of the
        // run.
        var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, args, ct: ct);

        // Failure throws with the last three stderr lines.
        if (exitCode != 0)
            throw new InvalidOperationException("Analysis failed: " + GetLastLines(stderr));

        // Only the final summary is parsed; the per-frame log is suppressed by framelog=quiet.
        var parsed = ParseEbur128Summary(stderr);

        progress?.Report(Lang.Get("AnalyzeComplete"));
        return parsed;
    }

    /// <summary>
    /// Reads integrated loudness, loudness range and true peak from the last ebur128 summary block
    /// in the text. Any value that is not found keeps the AudioAnalysis default.
    /// </summary>
    private static AudioAnalysis ParseEbur128Summary(string stdErr)
    {
        var result = new AudioAnalysis();
        // Lines may keep a trailing \r. The patterns still match because they do not anchor to the
        // end of the line.
        var lines = stdErr.Split('\n');

        var summaryStart = -1;
        // The search runs from the end, so the last "Summary:" wins, and anything ebur128 printed
        // earlier is ignored.
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            if (lines[i].Contains("Summary:"))
            {
                summaryStart = i + 1;
                break;
            }
        }

        // With no summary present, an empty AudioAnalysis is returned and no exception is raised.
        if (summaryStart >= 0)
        {
            for (var i = summaryStart; i < lines.Length; i++)
            {
                var line = lines[i];
                var iMatch = LufsRegex().Match(line);
                // Each summary line carries at most one value, so after a match the loop moves to
                // the next line.
                if (iMatch.Success)
                {
                    // The regex group allows only an optional minus sign, digits and one dot, so
                    // invariant parsing of the capture succeeds.
                    result.IntegratedLoudness = double.Parse(iMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                }

                var lraMatch = LraRegex().Match(line);
                if (lraMatch.Success)
                {
                    result.LoudnessRange = double.Parse(lraMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                }

                var peakMatch = PeakRegex().Match(line);
                if (peakMatch.Success)
                {
                    // The match is a line such as "Peak: -1.0 dBFS" under the true-peak heading,
                    // since the analysis runs with peak=true.
                    result.TruePeak = double.Parse(peakMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Processes audio volume. For TruePeak mode: single pass applying gain from the given analysis, measured with ebur128.
    /// For LufsTarget mode: 2-pass loudnorm (measurement pass, then normalization with measured values).
    /// </summary>
    public async Task<(string OutputPath, AudioAnalysis AfterAnalysis)> ProcessVolumeAsync(
        string inputPath, string outputPath,
        ProcessingMode mode,
        double targetValue, double truePeakLimit,
        MediaInfo info, AudioAnalysis analysis,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // LufsTarget uses targetValue as the integrated loudness and ignores the given analysis.
        // The other mode ignores targetValue and uses truePeakLimit as the peak target.
        if (mode == ProcessingMode.LufsTarget)
            return await ProcessLoudnormAsync(inputPath, outputPath, targetValue, truePeakLimit, info, progress, ct);

        // Peak mode needs analysis to have been measured on this same input, usually by
        // AnalyzeAsync.
        return await ProcessTruePeakAsync(inputPath, outputPath, truePeakLimit, info, analysis, progress, ct);
    }

    private async Task<(string, AudioAnalysis)> ProcessTruePeakAsync(
        string inputPath, string outputPath,
        double targetPeak,
        MediaInfo info, AudioAnalysis analysis,
        IProgress<double>? progress, CancellationToken ct)
    {
        // A single static gain. For example, a target of -1.0 with a measured -4.5 gives +3.5 dB,
        // and a measured +0.3 gives -1.3 dB.
        var gainDb = targetPeak - analysis.TruePeak;

        // Single pass: apply gain and measure final peak in one go.
        var gainArg = gainDb.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
        // Converting to float before the volume filter keeps a boost from clipping integer samples
        // inside the chain. There is no limiter, so the after-analysis shows the peak actually
        // reached.
        var chain = $"aformat=sample_fmts=flt,volume={gainArg}dB";

        // Encoding and after-measurement share one ffmpeg run; the returned analysis describes the
        // written output.
        var afterResult = await RunVolumeEncode(
            inputPath, outputPath, chain, info, progress, ct);

        return (outputPath, afterResult);
    }

    private async Task<(string, AudioAnalysis)> ProcessLoudnormAsync(
        string inputPath, string outputPath,
        double targetI, double truePeakLimit,
        MediaInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        // Targets are formatted to one decimal place with the invariant culture, e.g. -23 becomes
        // "-23.0". Finer precision is rounded away.
        var targetIStr = targetI.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        var targetTPStr = truePeakLimit.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);

        // Pass 1: Measurement only (output to null, no re-encoding)
        progress?.Report(0);

        // With a zero Duration, neither pass reports intermediate progress.
        var totalSeconds = info.Duration.TotalSeconds;
        // Maps this pass's 0–100 onto 0–50 of the caller's progress. Progress<T> posts through the
        // synchronization context captured when it is created.
        var pass1Progress = new Progress<double>(p => progress?.Report(p * 0.5)); // 0-50%

        // print_format=json makes loudnorm print its measurements as a JSON object at the end of
        // stderr.
        var loudnormMeasureArgs = $"loudnorm=I={targetIStr}:TP={targetTPStr}:print_format=json";
        // No -nostats is passed here, so time= lines are produced and drive the pass-1 progress.
        var analyzeArgs = $"-nostdin -hide_banner -probesize 32768 -analyzeduration 0 " +
            $"-i \"{inputPath}\" -map 0:a:0 -vn -threads {Environment.ProcessorCount} -af \"{loudnormMeasureArgs}\" -f null -";

        var (firstExit, firstStderr, _) = await RunProcessAsync(_ffmpegPath, analyzeArgs,
            onStdErrLine: line => ReportTimeProgress(line, totalSeconds, pass1Progress), ct: ct);

        // Failure throws with the last three stderr lines.
        if (firstExit != 0)
            throw new InvalidOperationException("Loudnorm pass 1 failed: " + GetLastLines(firstStderr));

        // Extract JSON block from stderr (pass 1 output: { ... })
        var jsonStart = firstStderr.LastIndexOf('{');
        // The last braces are used because the measurement object is the final block loudnorm
        // writes.
        var jsonEnd = firstStderr.LastIndexOf('}');
        // Missing or out-of-order braces mean no measurement was printed, and the method throws
        // instead of guessing values.
        if (jsonStart < 0 || jsonEnd < 0 || jsonEnd <= jsonStart)
            throw new InvalidOperationException("Failed to parse loudnorm measurement output");

        // The range end is exclusive, hence the +1 so the closing brace is included.
        var jsonSnippet = firstStderr[jsonStart..(jsonEnd + 1)];
        using var doc = JsonDocument.Parse(jsonSnippet);
        var root = doc.RootElement;

        // loudnorm reports these as JSON strings, so they are placed into pass 2 exactly as
        // printed, with no reformatting. GetProperty throws if a key is absent.
        var measuredI = root.GetProperty("input_i").GetString()!;
        var measuredTP = root.GetProperty("input_tp").GetString()!;
        var measuredLra = root.GetProperty("input_lra").GetString()!;
        var measuredThresh = root.GetProperty("input_thresh").GetString()!;
        var targetOffset = root.GetProperty("target_offset").GetString()!;

        // Pass 2: Apply loudnorm with the measured values + ebur128 measurement.
        // The measurement runs AFTER loudnorm + aresample, so it reflects the final output.
        var filterPass2 = $"aformat=sample_fmts=flt,loudnorm=I={targetIStr}:TP={targetTPStr}:" +
            $"measured_I={measuredI}:measured_TP={measuredTP}:" +
            $"measured_LRA={measuredLra}:measured_thresh={measuredThresh}:" +
            $"offset={targetOffset},aresample={info.SampleRate}";

        // Pass 2 progress: 50-100%
        var pass2Progress = new Progress<double>(p => progress?.Report(50 + p * 0.5));

        // Pass 2 feeds the measured values back to loudnorm and resamples to the source rate,
        // since loudnorm can change the rate internally. Its progress maps onto 50–100.
        var afterAnalysis = await RunVolumeEncode(inputPath, outputPath, filterPass2, info, pass2Progress, ct);

        return (outputPath, afterAnalysis);
    }

    /// <summary>
    /// Applies audio filter chain + ebur128 measurement in a single pass.
    /// Returns AudioAnalysis of the processed output.
    /// </summary>
    private async Task<AudioAnalysis> RunVolumeEncode(
        string inputPath, string outputPath, string audioFilter,
        MediaInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        // The encoder is chosen from the source audio codec, keeping a similar format and bitrate
        // where possible.
        var encoderArgs = GetAudioEncoderArgs(info);

        // asplit: one stream feeds the output file, the other feeds ebur128 measurement
        var measureFilter = $"asplit=2[out][ana];[ana]ebur128=peak=true:framelog=quiet[eburnull]";
        // The chain is first audio stream, then the caller's filters, then asplit. [out] is
        // written to the file, while [ana] passes through ebur128 into [eburnull] and a null
        // output, so one decode both encodes and measures.
        var fullAFilter = $"[0:a:0]{audioFilter}," + measureFilter;

        string ffmpegArgs;
        // Explicit -map means only the first video stream, copied as is, and the processed audio
        // reach the file. Other streams are not carried over.
        if (info.HasVideo)
        {
            ffmpegArgs = $"-nostdin -hide_banner -probesize 32768 -analyzeduration 0 -i \"{inputPath}\" " +
                $"-filter_complex \"{fullAFilter}\" " +
                $"-map 0:v:0 -c:v copy -map [out] {encoderArgs} " +
                $"-threads {Environment.ProcessorCount} -y \"{outputPath}\" " +
                $"-map [eburnull] -f null -";
        }
        else
        {
            // Same command without a video map, for audio-only inputs.
            ffmpegArgs = $"-nostdin -hide_banner -probesize 32768 -analyzeduration 0 -i \"{inputPath}\" " +
                $"-filter_complex \"{fullAFilter}\" " +
                $"-map [out] {encoderArgs} " +
                $"-threads {Environment.ProcessorCount} -y \"{outputPath}\" " +
                $"-map [eburnull] -f null -";
        }

        // The MediaInfo duration drives progress; if it is zero, only the final 100 is reported.
        var totalSeconds = info.Duration.TotalSeconds;
        var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, ffmpegArgs,
            onStdErrLine: line => ReportTimeProgress(line, totalSeconds, progress), ct: ct);

        if (exitCode != 0)
            throw new InvalidOperationException("Volume processing failed: " + GetLastLines(stderr));

        progress?.Report(100);
        // The returned analysis describes the processed audio, because ebur128 sits after the
        // filter chain.
        return ParseEbur128Summary(stderr);
    }

    private static string GetAudioEncoderArgs(MediaInfo info)
    {
        // Preserve source bitrate where the codec allows it
        var inputBitrate = info.AudioBitrate > 0 ? info.AudioBitrate : 192000; // default 192kbps if unknown
        // For example, an AudioBitrate of 128000 gives "128k", and an unknown (0) bitrate gives
        // "192k". Integer division truncates, so 127999 gives "127k".
        var bitrate = $"{inputBitrate / 1000}k";
        // AAC is capped at 320 kbps, so a 1536000 PCM rate falling through to AAC becomes "320k".
        var aacBitrate = $"{Math.Min(inputBitrate, 320000) / 1000}k";

        // Matching is on the lower-cased codec name. Any codec not listed, including big-endian
        // PCM or AC-3, falls to AAC.
        return info.AudioCodec.ToLowerInvariant() switch
        {
            // PCM → f32le for best fidelity
            Pcm16Encoder or Pcm24Encoder or "pcm_s32le" or "pcm_f32le" or "pcm_f64le" => "-c:a pcm_f32le",
            "flac" => "-c:a flac -sample_fmt s32",
            "aac" => $"-c:a aac_mf -b:a {aacBitrate}",
            "mp3" => $"-c:a libmp3lame -b:a {bitrate}",
            "vorbis" => $"-c:a libvorbis -b:a {bitrate}",
            "opus" => $"-c:a libopus -b:a {bitrate}",
            // WMA → AAC (closest supported)
            "wmav2" or "wmav1" => $"-c:a aac_mf -b:a {aacBitrate}",
            // Fallback → AAC
            _ => $"-c:a aac_mf -b:a {aacBitrate}",
        };
    }

    /// <summary>
    /// Tests each vendor's candidates one at a time, with one ffmpeg run per candidate, against a
    /// real input file. No cancellation token is taken.
    /// </summary>
    public async Task DetectScaleFiltersAsync(string inputPath)
    {
        foreach (var (vendor, filters) in VendorScaleFilters)
        {
            (string Filter, string ScaleTemplate, string HwAccelArgs)? best = null;
            foreach (var (filterName, scaleTemplate, testHwAccelArgs) in filters)
            {
                // The first candidate that passes wins, so the order inside each group sets the
                // vendor's priority.
                if (await TestScaleFilterAsync(inputPath, filterName, testHwAccelArgs))
                {
                    best = (filterName, scaleTemplate, testHwAccelArgs);
                    break;
                }
            }
            // Stores null when nothing passed, overwriting any earlier success for that vendor.
            AvailableScaleFilters[vendor] = best;
        }
    }

    /// <summary>
    /// Returns true only if ffmpeg decodes with the given hardware arguments and scales one frame
    /// through the filter. Any exception, such as a missing executable, counts as false.
    /// </summary>
    private async Task<bool> TestScaleFilterAsync(string inputPath, string filterName, string hwAccelArgs)
    {
        try
        {
            // Test by scaling a single frame to 128x128
            var scaleParam = filterName == "scale_cuda" ? $"{filterName}={128}:{128}" : $"{filterName}=w={128}:h={128}";
            // The null muxer discards the frame, so NUL serves only as a target name.
            var args = $"{hwAccelArgs} -i \"{inputPath}\" -frames:v 1 -vf {scaleParam} -f null NUL";

            var psi = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // Process.Start can return null, which is treated as a failed test.
            using var process = Process.Start(psi);
            if (process == null) return false;

            // Both pipes are drained at the same time so that a full buffer on one cannot stall
            // ffmpeg before it exits.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(stdoutTask, stderrTask);
            await process.WaitForExitAsync();

            // Success also requires the exact padded text "frame=    1" in stderr, so the check
            // depends on ffmpeg's spacing of its frame counter.
            var stderr = stderrTask.Result;
            // Check that the scale applied: frame= line indicates successful output
            return process.ExitCode == 0 && stderr.Contains("frame=    1", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>Tests whether the encoder can actually run (not just listed).</summary>
    public async Task<bool> TestEncoderAsync(string encoderName)
    {
        // Encodes one second of a generated 256x256 lavfi source, so no input file is needed. Only
        // the exit code decides the result, and exceptions give false.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                // Use a modern enough resolution (128x128 is too low for modern HW encoders)
                Arguments = $"-f lavfi -i nullsrc=s=256x256:d=1 -t 1 -c:v {encoderName} -b:v 1000k -f null NUL",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = Process.Start(psi);
            if (process == null) return false;

            // Both pipes are read to the end before waiting for exit, for the same reason as in
            // TestScaleFilterAsync.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(stdoutTask, stderrTask);
            await process.WaitForExitAsync();

            return process.ExitCode == 0;
        }
        catch { return false; }
    }

    public async Task EncodeAsync(
        string inputPath, string outputPath,
        EncodeSettings settings, double totalDurationSeconds,
        IProgress<double>? progress = null,
        Action<string>? logLine = null,
        CancellationToken ct = default)
    {
        var vendor = settings.Vendor;
        // Null or "original" means no scaling. Otherwise the value is expected as WxH, e.g.
        // "1920x1080" splits into "1920" and "1080".
        var isScaled = settings.Resolution is not (null or "original");
        var resParts = isScaled ? settings.Resolution!.Split('x') : null;

        // HW scale filters fail on interlaced sources (mpeg2video etc.) → fallback to CPU scale
        var isInterlaced = settings.SourceVideoCodec?.ToLowerInvariant() == "mpeg2video" || settings.Deinterlace;

        (string Filter, string ScaleTemplate, string HwAccelArgs)? scaleFilter = null;
        // A GPU scale filter is looked up only for a hardware vendor, a scaled output and a
        // progressive source. A missing key or a null entry both leave scaleFilter null, which
        // selects CPU scale below.
        if (vendor != HwVendor.None && isScaled && !isInterlaced)
            AvailableScaleFilters.TryGetValue(vendor, out scaleFilter);

        // Scale filter string (either HW or CPU)
        var scaleStr = isScaled ? (scaleFilter != null
            ? string.Format(scaleFilter.Value.ScaleTemplate, resParts![0], resParts[1])
            : "scale=" + resParts![0] + ":" + resParts[1]) : null;

        // Deinterlace filter goes FIRST in chain, before scaling.
        var deinterlaceStr = settings.Deinterlace
            ? "bwdif=mode=send_frame:parity=auto" : null;

        // Build hwaccel args:
        // IMPORTANT: HW scale requires -extra_hw_frames. NVDEC/QSV/AMF surface pools are small
        // (NVDEC ~16, QSV ~32, AMF ~16), and the HW scale filter needs many more output surfaces
        // than the decoder's internal pool.
        string hwArgs;
        // An interlaced source turns off hardware decoding entirely, not just GPU scaling. For
        // example, mpeg2video scaled to 1280x720 on Nvenc gets no hwaccel and uses CPU scale.
        if (vendor == HwVendor.None || isInterlaced)
        {
            // SW decode, or interlaced source → CPU filter only
            hwArgs = "";
        }
        else if (isScaled && scaleFilter != null)
            hwArgs = scaleFilter.Value.HwAccelArgs + " ";
        else if (!isScaled)
        {
            // Hardware decode output, no HW scale filters (leave frames on GPU → zero-copy GPU path)
            hwArgs = vendor switch
            {
                HwVendor.Nvenc => "-hwaccel cuda -hwaccel_output_format cuda ",
                HwVendor.Amf => "-hwaccel d3d11va -hwaccel_output_format d3d11 ",
                HwVendor.Qsv => "-hwaccel qsv -hwaccel_output_format qsv ",
                _ => "",
            };
        }
        else
        {
            // Hardware decode + CPU scale → frames fetched to system memory
            hwArgs = vendor switch
            {
                HwVendor.Nvenc => "-hwaccel cuda ",
                HwVendor.Amf => "-hwaccel d3d11va ",
                HwVendor.Qsv => "-hwaccel qsv ",
                _ => "",
            };
        }

        // Always buffer extra frames for the filter pipeline whenever hardware decoding is used.
        if (hwArgs.Length > 0)
            hwArgs = "-extra_hw_frames 64 " + hwArgs;

        // Deinterlace comes before scale, and null entries drop out, e.g.
        // "bwdif=mode=send_frame:parity=auto,scale=1280:720". In the unscaled GPU branch this list
        // is always empty, because deinterlacing empties hwArgs, so no CPU filter receives
        // GPU-format frames.
        var filters = new[] { deinterlaceStr, scaleStr }.Where(f => !string.IsNullOrEmpty(f)).ToArray();
        var vfArg = filters.Length > 0 ? $" -vf {string.Join(",", filters)}" : "";
        // A null Preset omits -preset entirely.
        var presetArg = settings.Preset != null ? $" -preset {settings.Preset}" : "";
        // -r is added only when a specific frame rate was chosen.
        var fpsArg = settings.FrameRate is not (null or "original") ? $" -r {settings.FrameRate}" : "";
        // Threads is always passed, whatever its value.
        var threadsArg = $" -threads {settings.Threads}";
        // Vendor speed optimization flags (applied on top of -preset)
        // AMD AMF: -usage transcoding
        // NVIDIA NVENC: disable AQ (spatial/temporal) for fast presets
        // Intel QSV: -low_power 1 for fast presets
        var speedOptsArg = BuildVendorSpeedOpts(settings);
        // Hardware arguments come before -i, so they apply to decoding. -map_chapters 0 carries
        // chapters over, stream choice is left to ffmpeg's defaults, and AudioArgs is inserted
        // verbatim.
        var args = $"{hwArgs}-i \"{inputPath}\" -map_chapters 0 -c:v {settings.Encoder}{presetArg}{speedOptsArg} -b:v {settings.BitrateKbps}k{vfArg}{fpsArg}{threadsArg} {settings.AudioArgs} -y \"{outputPath}\"";

        if (isScaled)
            logLine?.Invoke("Scale filter: " + (scaleFilter?.Filter is string sf ? $"{sf} (GPU)" : "scale (CPU)"));

        logLine?.Invoke("ffmpeg " + args);

        // Write ffmpeg log file alongside output
        var logPath = outputPath + ".log";
        // The log is optional. If the file cannot be created, the error is swallowed and the
        // encode continues without it.
        StreamWriter? fileLog = null;
        try
        {
            // Overwrites any earlier log. AutoFlush keeps the file complete even if the run is
            // cancelled and the process killed.
            fileLog = new StreamWriter(logPath, false, new UTF8Encoding(false)) { AutoFlush = true };
            await fileLog.WriteLineAsync($"# {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            await fileLog.WriteLineAsync("ffmpeg " + args);
            await fileLog.WriteLineAsync();
        }
        catch { fileLog?.Dispose(); fileLog = null; }

        try
        {
            // The callback runs on the background stderr reader inside RunProcessAsync, so the log
            // file is written from that thread.
            var (exitCode, _, _) = await RunProcessAsync(_ffmpegPath, args,
                onStdErrLine: line =>
                {
                    ReportTimeProgress(line, totalDurationSeconds, progress);
                    fileLog?.WriteLine(line);
                    // Only progress, stream and error lines go to the caller's log callback, while
                    // the file gets every line.
                    if (line.Contains("frame=") || line.Contains("Stream") ||
                        line.Contains("Error") || line.Contains("error"))
                    {
                        logLine?.Invoke(line);
                    }
                },
                ct: ct);

            // The message carries only the exit code; the full stderr is in the .log file beside
            // the output.
            if (exitCode != 0)
                throw new InvalidOperationException(Lang.Get("FfmpegError", exitCode));

            progress?.Report(100);
        }
        finally
        {
            // The log is closed on success, failure or cancellation, and stays on disk.
            fileLog?.Dispose();
        }
    }

    /// <summary>
    /// Vendor-specific speed optimization flags applied on top of user's -preset.
    /// </summary>
    private static string BuildVendorSpeedOpts(EncodeSettings s)
    {
        // A null Preset becomes an empty string, which matches none of the preset-specific cases.
        var preset = s.Preset ?? "";
        // Arms are tested in order, so the AMF "speed" case must stay before the general AMF case.
        // For example, Nvenc with p4 or Qsv with "medium" gets no extra flags.
        return s.Vendor switch
        {
            // AMD AMF: transcoding usage
            // Disable preanalysis/AQ for maximum speed (only for "speed" preset)
            HwVendor.Amf when preset == "speed" =>
                " -usage transcoding -preencode false -preanalysis false -vbaq false -enforce_hrd false",
            HwVendor.Amf =>
                " -usage transcoding",  // Other presets: transcoding usage only
            // NVIDIA NVENC: low-latency tune, AQ (spatial/temporal) disabled
            HwVendor.Nvenc when preset is "p1" or "p2" =>
                " -tune ll -spatial-aq 0 -temporal-aq 0",
            // Intel QSV: low_power mode
            HwVendor.Qsv when preset is "veryfast" or "faster" =>
                " -low_power 1",
            _ => "",
        };
    }

    // --- Chapter Operations ---

    public async Task<List<ChapterInfo>> ExtractChaptersAsync(string filePath, CancellationToken ct = default)
    {
        // Returns an empty list, rather than throwing, when ffprobe fails.
        var args = $"-v quiet -print_format json -show_chapters \"{filePath}\"";
        var (exitCode, _, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);

        var chapters = new List<ChapterInfo>();
        if (exitCode != 0) return chapters;

        // A file with no chapters still gives valid JSON, with an empty or missing array and
        // therefore an empty list.
        using var doc = JsonDocument.Parse(stdout);
        if (doc.RootElement.TryGetProperty("chapters", out var chArray))
        {
            foreach (var ch in chArray.EnumerateArray())
            {
                var startTime = 0.0;
                // start_time is a string of seconds. TryParse leaves 0 when it fails, so a bad
                // value becomes a chapter at 0.
                if (ch.TryGetProperty("start_time", out var st))
                    double.TryParse(st.GetString(), System.Globalization.CultureInfo.InvariantCulture, out startTime);

                var title = "";
                // The title comes from the chapter's tags; a missing title becomes an empty name.
                // end_time is not read, because each end is implied by the next start.
                if (ch.TryGetProperty("tags", out var tags) && tags.TryGetProperty("title", out var ti))
                    title = ti.GetString() ?? "";

                chapters.Add(new ChapterInfo
                {
                    Time = TimeSpan.FromSeconds(startTime),
                    Name = title,
                });
            }
        }
        return chapters;
    }

    public async Task WriteChaptersAsync(string inputPath, IReadOnlyList<ChapterInfo> chapters, CancellationToken ct = default)
    {
        // The metadata file name is per process and in the temp folder; the finally block removes
        // it.
        var metaFile = Path.Combine(Path.GetTempPath(), $"videoforge_chapters_{Environment.ProcessId}.txt");
        // Keeps the input's extension so ffmpeg picks the same muxer, e.g. movie.mp4 is written as
        // movie.mp4.tmp.mp4.
        var tempOutput = inputPath + ".tmp" + Path.GetExtension(inputPath);

        try
        {
            // The file duration in milliseconds ends the last chapter. If the duration probe fails
            // it is 0.
            var totalDurationMs = (long)(await GetDurationAsync(inputPath, ct) * 1000);
            var sb = new StringBuilder();
            sb.AppendLine(";FFMETADATA1");
            // Sorting lets each chapter end where the next begins. For example, starts 0 s and 90
            // s in a 300 s file give 0–90000 and 90000–300000.
            var sorted = chapters.OrderBy(c => c.Time).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                var startMs = (long)(sorted[i].Time.TotalMilliseconds);
                var endMs = i + 1 < sorted.Count ? (long)(sorted[i + 1].Time.TotalMilliseconds) : totalDurationMs;
                sb.AppendLine("[CHAPTER]");
                // TIMEBASE=1/1000 makes START and END whole milliseconds.
                sb.AppendLine("TIMEBASE=1/1000");
                sb.AppendLine($"START={startMs}");
                sb.AppendLine($"END={endMs}");
                sb.AppendLine($"title={sorted[i].Name}");
            }
            // Written without a BOM so that ";FFMETADATA1" is the very first bytes of the file.
            await File.WriteAllTextAsync(metaFile, sb.ToString(), new UTF8Encoding(false), ct);

            // Input 1 supplies the global metadata and the chapters, while input 0 supplies the
            // streams. No -map is given, so ffmpeg's default stream selection decides what is
            // copied.
            var args = $"-i \"{inputPath}\" -i \"{metaFile}\" " +
                       $"-map_metadata 1 -map_chapters 1 -c copy -y \"{tempOutput}\"";
            var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, args, ct: ct);

            if (exitCode != 0)
                throw new InvalidOperationException("Write chapters failed: " + GetLastLines(stderr));

            // Replaces the input with the rewritten copy under the original name.
            File.Delete(inputPath);
            File.Move(tempOutput, inputPath);
        }
        finally
        {
            // After a successful move the temp output no longer exists, and File.Delete on a
            // missing file does not throw.
            try { File.Delete(metaFile); } catch { }
            try { File.Delete(tempOutput); } catch { }
        }
    }

    public async Task RemoveChaptersAsync(string inputPath, CancellationToken ct = default)
    {
        var tempOutput = inputPath + ".tmp" + Path.GetExtension(inputPath);
        try
        {
            // Keeps every video and audio stream, drops other stream types, and -map_chapters -1
            // writes no chapters.
            var args = $"-i \"{inputPath}\" -map 0:v -map 0:a -map_chapters -1 -c copy -y \"{tempOutput}\"";
            var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, args, ct: ct);

            if (exitCode != 0)
                throw new InvalidOperationException("Remove chapters failed: " + GetLastLines(stderr));

            // Replaces the input in place with the copy that has no chapters.
            File.Delete(inputPath);
            File.Move(tempOutput, inputPath);
        }
        finally
        {
            try { File.Delete(tempOutput); } catch { }
        }
    }

    /// <summary>
    /// Gets media duration in seconds. Returns 0 on failure.
    /// </summary>
    public async Task<double> GetDurationAsync(string filePath, CancellationToken ct = default)
    {
        // nokey=1 prints the bare value, so stdout is just the number of seconds.
        var args = $"-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"{filePath}\"";
        var (exitCode, _, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);
        // A nonzero exit, N/A or any unparsable text gives 0 rather than an exception.
        return exitCode == 0 && double.TryParse(stdout.Trim(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var dur) ? dur : 0;
    }

    /// <summary>
    /// Extracts multiple segments and concatenates them into a single output.
    /// addChapters: embed each segment as a numbered chapter in the metadata.
    /// </summary>
    public async Task<string> ExtractAndMergeAsync(
        string inputPath,
        IReadOnlyList<(double Start, double End)> ranges,
        string outputPath,
        double totalDuration,
        bool addChapters,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // One working folder per process holds the segments, the concat list and the metadata
        // file; the finally block deletes it.
        var tempDir = Path.Combine(Path.GetTempPath(), $"videoforge_extract_{Environment.ProcessId}");
        Directory.CreateDirectory(tempDir);
        // Segments keep the input's extension so they share its container.
        var ext = Path.GetExtension(inputPath);

        try
        {
            // Extract each range to a temp segment file
            var segmentPaths = new List<string>();
            // Ranges are extracted one after another, in the order given.
            for (int i = 0; i < ranges.Count; i++)
            {
                var (start, end) = ranges[i];
                progress?.Report($"Segment {i + 1}/{ranges.Count}: {Lang.Get("DetectingKeyframes")}");
                // Each range snaps outward to keyframes as in ExtractAsync. Ranges 10–20 and 20–30
                // with keyframes at 18 and 24 become 10–24 and 18–30 (if 10 is a keyframe), so
                // 18–24 appears twice.
                var kfStart = await FindKeyframeBeforeAsync(inputPath, start, ct);
                var kfEnd = await FindKeyframeAfterAsync(inputPath, end, totalDuration, ct);

                // Four-digit numbers, such as segment_0003, keep the files in order.
                var segPath = Path.Combine(tempDir, $"segment_{i:D4}{ext}");
                progress?.Report($"Segment {i + 1}/{ranges.Count}: {Lang.Get("Extracting", SecondsToTime(kfStart), SecondsToTime(kfEnd))}");

                var ssArg = kfStart.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                var tArg = (kfEnd - kfStart).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                // Same input seek, duration and timestamp shift as ExtractAsync.
                var extractArgs = $"-ss {ssArg} -t {tArg} -i \"{inputPath}\" -c copy -avoid_negative_ts 1 -y \"{segPath}\"";

                var (extractExit, extractStderr, _) = await RunProcessAsync(_ffmpegPath, extractArgs, ct: ct);
                // A failed segment aborts the whole job, and the finally block removes the
                // segments already written.
                if (extractExit != 0)
                    throw new InvalidOperationException($"Extract segment {i + 1} failed: {GetLastLines(extractStderr)}");

                segmentPaths.Add(segPath);
            }

            // Single range, no chapters → just copy the segment
            if (segmentPaths.Count == 1 && !addChapters)
            {
                // A single segment with no chapters needs no concat pass, so the file is copied
                // and replaces any existing output.
                File.Copy(segmentPaths[0], outputPath, overwrite: true);
                progress?.Report(Lang.Get("ExtractComplete"));
                return outputPath;
            }

            // Get duration of each segment for chapter timing
            var durations = new List<double>();
            // Each segment is probed again because snapping makes its real length differ from the
            // requested range.
            for (int i = 0; i < segmentPaths.Count; i++)
            {
                var dur = await GetDurationAsync(segmentPaths[i], ct);
                durations.Add(dur);
            }

            // Create concat list file
            var concatFile = Path.Combine(tempDir, "concat_list.txt");
            // Same quoting of slashes and single quotes as in MergeAsync.
            var lines = segmentPaths.Select(p => $"file '{p.Replace("\\", "/").Replace("'", "'\\''")}'");
            await File.WriteAllLinesAsync(concatFile, lines, ct);

            // For containers outside the supported list, addChapters is ignored and a plain merge
            // runs.
            if (addChapters && IsChapterSupportedFormat(ext))
            {
                var metadataContent = new StringBuilder();
                metadataContent.AppendLine(";FFMETADATA1");
                // Chapters are cumulative. Durations 12.5 and 30.0 give 0–12500 and 12500–42500
                // ms.
                var chapterStart = 0.0;
                for (int i = 0; i < durations.Count; i++)
                {
                    var startMs = (long)(chapterStart * 1000);
                    var endMs = (long)((chapterStart + durations[i]) * 1000);
                    metadataContent.AppendLine("[CHAPTER]");
                    metadataContent.AppendLine("TIMEBASE=1/1000");
                    metadataContent.AppendLine($"START={startMs}");
                    metadataContent.AppendLine($"END={endMs}");
                    // Titles are numbered from 1 with two digits, e.g. "Chapter 01".
                    metadataContent.AppendLine($"title=Chapter {i + 1:D2}");
                    chapterStart += durations[i];
                }

                var metadataFile = Path.Combine(tempDir, "metadata.txt");
                await File.WriteAllTextAsync(metadataFile, metadataContent.ToString(), new UTF8Encoding(false), ct);

                progress?.Report("Merging with chapters...");
                // The metadata file is input 1. No -map_chapters is given, so ffmpeg's default
                // chapter selection applies.
                var args = $"-f concat -safe 0 -i \"{concatFile}\" -i \"{metadataFile}\" " +
                           $"-map_metadata 1 -c copy -y \"{outputPath}\"";
                var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, args, ct: ct);
                if (exitCode != 0)
                    throw new InvalidOperationException("Merge failed: " + GetLastLines(stderr));
            }
            else
            {
                progress?.Report("Merging...");
                var args = $"-f concat -safe 0 -i \"{concatFile}\" -c copy -y \"{outputPath}\"";
                var (exitCode, stderr, _) = await RunProcessAsync(_ffmpegPath, args, ct: ct);
                if (exitCode != 0)
                    throw new InvalidOperationException("Merge failed: " + GetLastLines(stderr));
            }

            progress?.Report(Lang.Get("ExtractComplete"));
            return outputPath;
        }
        finally
        {
            // Deletes the whole folder recursively, including segments, list and metadata. Errors
            // are ignored so that a job failure is the exception that propagates.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Extensions for which ExtractAndMergeAsync writes chapter metadata, compared
    /// case-insensitively.
    /// </summary>
    private static bool IsChapterSupportedFormat(string extension)
    {
        var ext = extension.ToLowerInvariant();
        return ext is ".mp4" or ".mkv" or ".m4v" or ".mov" or ".webm";
    }

    public static void ReportTimeProgress(string line, double totalSeconds, IProgress<double>? progress)
    {
        // An unknown or zero total, or no progress sink, means nothing is reported.
        if (totalSeconds <= 0 || progress == null)
            return;

        var match = TimeProgressRegex().Match(line);
        if (match.Success)
        {
            var h = int.Parse(match.Groups[1].Value);
            var m = int.Parse(match.Groups[2].Value);
            var s = int.Parse(match.Groups[3].Value);
            var cs = int.Parse(match.Groups[4].Value);
            // For example, time=01:02:03.45 gives 3600 + 120 + 3 + 0.45 = 3723.45 seconds.
            var currentSeconds = h * 3600 + m * 60 + s + cs / 100.0;

            // Capped at 100, because output time can run past the probed duration. For example,
            // 90.5 of 181 s reports 50.
            progress.Report(Math.Min(100, (currentSeconds / totalSeconds) * 100));
        }
    }

    /// <summary>
    /// Deletes a partial output file that ffmpeg failed to complete.
    /// </summary>
    public static void DeleteIncompleteFile(string? path)
    {
        // Any deletion error is swallowed; a null path or a missing file does nothing.
        try { if (path is not null && File.Exists(path)) File.Delete(path); }
        catch { /* ignore */ }
    }

    public static string SecondsToTime(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        // Hours come from TotalHours, so they can exceed 23. For example, 3725.5 gives
        // "01:02:05.500" and 90000 gives "25:00:00.000".
        return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
    }

    public static double TimeToSeconds(string time)
    {
        // Accepts HH:MM:SS.mmm, MM:SS or plain seconds
        var parts = time.Split(':');
        // Every part may carry a fraction, e.g. "01:02:05.5" gives 3725.5 and "1.5:00:00" gives
        // 5400.
        if (parts.Length == 3)
        {
            if (double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out var h) &&
                double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var m) &&
                double.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, out var s))
                return h * 3600 + m * 60 + s;
        }
        else if (parts.Length == 2)
        {
            // Two parts are read as minutes and seconds, e.g. "02:30" gives 150.
            if (double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out var m) &&
                double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var s))
                return m * 60 + s;
        }
        else if (double.TryParse(time, System.Globalization.CultureInfo.InvariantCulture, out var sec))
        {
            // A single number is taken as seconds, e.g. "42.5".
            return sec;
        }
        // Reached when a branch fails to parse or there are four or more parts, e.g. "1:2:3:4".
        throw new FormatException($"Invalid time format: \"{time}\" (expected HH:MM:SS.mmm)");
    }

    public static bool IsValidTimeFormat(string time)
    {
        // Uses the same parsing branches as TimeToSeconds, so a true result means TimeToSeconds
        // returns a value instead of throwing.
        if (string.IsNullOrWhiteSpace(time)) return false;
        var parts = time.Split(':');
        if (parts.Length == 3)
        {
            return double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out _) &&
                   double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out _) &&
                   double.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, out _);
        }
        if (parts.Length == 2)
        {
            return double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out _) &&
                   double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out _);
        }
        return double.TryParse(time, System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    public static string GenerateOutputPath(string inputPath, string suffix, string? overrideExt = null)
    {
        // An input with no directory part resolves against the current directory.
        var dir = Path.GetDirectoryName(inputPath) ?? "";
        var name = Path.GetFileNameWithoutExtension(inputPath);
        var ext = overrideExt ?? Path.GetExtension(inputPath);

        // overrideExt must include the dot. For example, C:\v\clip.mp4 with suffix cut gives
        // clip_cut.mp4.
        var outputPath = Path.Combine(dir, $"{name}_{suffix}{ext}");

        // Avoid overwriting existing files
        var counter = 2;
        // Numbering starts at 2: clip_cut_2.mp4, then clip_cut_3.mp4, until a name is free.
        while (File.Exists(outputPath))
        {
            outputPath = Path.Combine(dir, $"{name}_{suffix}_{counter}{ext}");
            counter++;
        }

        return outputPath;
    }

    private static string GetLastLines(string text, int count = 3)
    {
        // Empty lines are dropped first, so blank trailing output does not push real messages out
        // of the last three.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var last = lines.Length > count ? lines[^count..] : lines;
        return string.Join("\n", last).Trim();
    }

    private async Task<(int ExitCode, string StdErr, string StdOut)> RunProcessAsync(
        string executable, string arguments,
        Action<string>? onStdErrLine = null,
        CancellationToken ct = default)
    {
        // Both streams are decoded as UTF-8, so non-ASCII paths and tag text in ffprobe's JSON
        // come through intact.
        var psi = new ProcessStartInfo
        {
            FileName = executable,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };

        // The process object is disposed when the method returns, after the exit code has been
        // read.
        using var process = new Process { StartInfo = psi };
        // Start throws if the executable cannot be found, before any cancellation is registered.
        process.Start();

        // Register cancellation to kill the process tree
        using var registration = ct.Register(() =>
        {
            // Kills the tool and any children. If the token is already cancelled, Register runs
            // this at once, and an exit that has already happened is ignored.
            try { process.Kill(entireProcessTree: true); }
            catch { /* process may have already exited */ }
        });

        Task<string> stderrTask;
        Task<string> stdoutTask;

        // With a callback, stderr is read line by line on a thread-pool task. StreamReader also
        // ends lines at a bare \r, so ffmpeg's rewritten progress lines arrive one by one.
        if (onStdErrLine != null)
        {
            stdoutTask = process.StandardOutput.ReadToEndAsync();
            stderrTask = Task.Run(async () =>
            {
                var sb = new StringBuilder();
                while (true)
                {
                    var line = await process.StandardError.ReadLineAsync();
                    if (line == null) break;
                    // The full text is still collected for error messages and ebur128 summary
                    // parsing.
                    sb.AppendLine(line);
                    // The callback runs on the reader task. An exception it throws faults that
                    // task and is rethrown by the WhenAll below.
                    onStdErrLine(line);
                }
                return sb.ToString();
            });
        }
        else
        {
            // Without a callback, both streams are read to the end at the same time.
            stdoutTask = process.StandardOutput.ReadToEndAsync();
            stderrTask = process.StandardError.ReadToEndAsync();
        }

        // Both pipes are drained before waiting for exit, so neither buffer can fill and stall the
        // tool.
        await Task.WhenAll(stdoutTask, stderrTask);
        await process.WaitForExitAsync();

        // After a cancellation kill, the caller gets OperationCanceledException instead of the
        // killed process's exit code.
        ct.ThrowIfCancellationRequested();

        return (process.ExitCode, stderrTask.Result, stdoutTask.Result);
    }
}
