/*
 * Wraps the ffmpeg and ffprobe command-line tools. Each operation builds an argument string, runs
 * the tool through RunProcessAsync, and turns the exit code, stdout JSON or stderr text into a
 * result, or into an InvalidOperationException built from the last stderr lines. Probing
 * (ProbeAsync, GetFormatSecondsAsync and the keyframe searches) feeds the cutting, merging,
 * muxing, loudness and encode operations, which use a measured duration to turn ffmpeg's time=
 * progress lines into percentages. The mutable instance state is the two tool paths, which
 * SetPaths replaces, and the AvailableScaleFilters table, which DetectScaleFiltersAsync must fill
 * before EncodeAsync can choose a GPU scale filter.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VideoForge.Models;

namespace VideoForge.Services;

public partial class FFmpegService
{
    /// <summary>
    /// The DVD LPCM codec name as ffprobe reports it. VOB merges re-encode this codec to
    /// little-endian PCM instead of copying it.
    /// </summary>
    private const string PcmDvdCodec = "pcm_dvd";
    private const string Pcm16Encoder = "pcm_s16le";
    private const string Pcm24Encoder = "pcm_s24le";
    /// <summary>
    /// Sample depths up to this many bits go to the 16-bit PCM encoder, and anything deeper goes to
    /// the 24-bit one.
    /// </summary>
    private const int Pcm16MaxBitDepth = 16;
    private const string Mp4Extension = ".mp4";
    /// <summary>
    /// Audio arguments for a mux that must re-encode: the aac_mf encoder at 320 kbit/s.
    /// </summary>
    private const string MuxAudioEncoderArgs = "-c:a aac_mf -b:a 320k";
    private const string CopyAudioArgs = "-c:a copy";
    /// <summary>
    /// Entries are lowercase with the leading dot, which matches the lowercased Path.GetExtension
    /// result used in IsVideoFile and IsAudioFile.
    /// </summary>
    public static readonly string[] VideoExtensions = [".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".ts", ".mts", ".vob"];
    public static readonly string[] AudioExtensions = [".wav", ".flac", ".aac", ".m4a", ".mp3", ".aif", ".aiff", ".ogg", ".opus"];

    /// <summary>
    /// Holds either a bare command name, resolved when the process starts, or a full path to the
    /// executable inside a chosen directory. SetPaths replaces this field and _ffprobePath
    /// together.
    /// </summary>
    private string _ffmpegPath;
    private string _ffprobePath;
    private const string FfmpegCommand = "ffmpeg";
    private const string FfprobeCommand = "ffprobe";
    private const string ExeExtension = ".exe";

    // Containers that can't carry a rotation tag; stream-copying into them bakes the tilt in.
    private static readonly string[] RotationUnsafeExtensions = [".mkv", ".webm"];
    // What .mov can carry as a plain stream copy.
    private static readonly string[] MovCopyableVideoCodecs = ["h264", "hevc", "mpeg4", "mpeg2video", "mjpeg", "prores"];
    /// <summary>
    /// Holds codec names as ffprobe reports them. CanCopyAudioToMov also accepts an empty name,
    /// meaning there is no audio stream to copy.
    /// </summary>
    private static readonly string[] MovCopyableAudioCodecs = ["aac", "alac", "mp3", "vorbis", "ac3", "eac3", "dts", "pcm_s16le", "pcm_s24le", "pcm_s32le", "pcm_f32le", "pcm_f64le"];
    // .mov can only carry mov_text subtitles, so text subtitles are transcoded to mov_text explicitly and
    // image ones (VobSub/PGS) dropped.
    private static readonly string[] TextSubtitleCodecs = ["subrip", "srt", "ass", "ssa", "mov_text", "text", "webvtt"];
    private const string VersionArgs = "-version";
    /// <summary>
    /// This is public so that callers can compare an output extension with the one container this
    /// class switches to when a rotation tag must survive a stream copy.
    /// </summary>
    public const string RotationSafeExtension = ".mov";
    private const string MovTextSubtitleArgs = "-c:s mov_text";
    private const string DropSubtitlesArgs = "-sn";
    /// <summary>
    /// Used to fold any rotation angle into the range 0 to 359.
    /// </summary>
    private const int FullTurnDegrees = 360;

    /// <summary>
    /// Null arguments fall back to the bare command names, which is the same state SetPaths(null)
    /// produces.
    /// </summary>
    public FFmpegService(string? ffmpegPath = null, string? ffprobePath = null)
    {
        _ffmpegPath = ffmpegPath ?? FfmpegCommand;
        _ffprobePath = ffprobePath ?? FfprobeCommand;
    }

    /// <summary>
    /// Null exactly when ffmpeg is still the bare command name. Otherwise it is the folder of the
    /// configured executable, which can be passed back to IsAvailableAsync or SetPaths.
    /// </summary>
    public string? FfmpegDirectory => _ffmpegPath == FfmpegCommand ? null
        : Path.GetDirectoryName(_ffmpegPath);

    /// <summary>
    /// DetectScaleFiltersAsync fills this per vendor. A vendor maps to null when its GPU scale
    /// filter failed the test, and EncodeAsync also reads a missing vendor key as null.
    /// </summary>
    public Dictionary<HwVendor, (string filterName, string scaleTemplate, string testHwAccelArgs)?> AvailableScaleFilters { get; } = [];

    /// <summary>
    /// Checks the configured location, which means the bare command names when no directory is set.
    /// </summary>
    public Task<bool> IsAvailableAsync() => IsAvailableAsync(FfmpegDirectory);

    /// <summary>
    /// Checks a candidate directory without changing the configured paths. Both executables must
    /// start and exit with code 0 for -version. ffmpeg is tried first, so a failing ffmpeg ends the
    /// check before ffprobe runs. A Win32Exception, which Process.Start raises when the executable
    /// cannot be found or started, counts as unavailable; other exceptions propagate.
    /// </summary>
    public async Task<bool> IsAvailableAsync(string? directory)
    {
        var (ffmpeg, ffprobe) = ResolvePaths(directory);
        foreach (var exe in new[] { ffmpeg, ffprobe })
        {
            try
            {
                var (exitCode, _, _) = await RunProcessAsync(exe, VersionArgs);
                if (exitCode != 0)
                    return false;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A null or empty directory restores the bare command names. Otherwise both paths point into
    /// the directory, without checking that the files exist.
    /// </summary>
    public void SetPaths(string? directory)
    {
        var (ffmpeg, ffprobe) = ResolvePaths(directory);
        _ffmpegPath = ffmpeg;
        _ffprobePath = ffprobe;
    }

    /// <summary>
    /// A directory D yields D\ffmpeg.exe and D\ffprobe.exe via Path.Combine. A null or empty
    /// directory yields the two bare command names.
    /// </summary>
    private static (string ffmpeg, string ffprobe) ResolvePaths(string? directory)
    {
        if (!string.IsNullOrEmpty(directory))
        {
            return (
                Path.Combine(directory, $"{FfmpegCommand}{ExeExtension}"),
                Path.Combine(directory, $"{FfprobeCommand}{ExeExtension}")
            );
        }
        return (FfmpegCommand, FfprobeCommand);
    }

    /// <summary>
    /// Classifies by extension only, ignoring case, and never opens the file.
    /// </summary>
    public static bool IsVideoFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return VideoExtensions.Contains(ext);
    }

    public static bool IsAudioFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return AudioExtensions.Contains(ext);
    }

    public static bool IsVobFile(string path) =>
        Path.GetExtension(path).Equals(".vob", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs ffprobe with JSON output of the format and every stream, and fills a MediaInfo from it.
    /// Only the first video stream fills the video fields. Audio fields come from the first audio
    /// stream that gives a codec name. Every subtitle stream is inspected. A property that is
    /// missing leaves its field at 0 or empty, and a nonzero exit throws with the last stderr
    /// lines.
    /// </summary>
    public async Task<MediaInfo> ProbeAsync(string filePath, CancellationToken ct = default)
    {
        var args = $"-v quiet -print_format json -show_format -show_streams \"{filePath}\"";
        var (exitCode, stdErr, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);

        if (exitCode != 0)
            throw new InvalidOperationException($"ffprobe failed (exit {exitCode}): {GetLastLines(stdErr, 3)}");

        // ffprobe writes fields such as duration, bit_rate and sample_rate as JSON strings, so
        // they are read with GetString and parsed. Width, height and channels are JSON numbers.
        using var doc = JsonDocument.Parse(stdout);
        var root = doc.RootElement;
        var info = new MediaInfo { FilePath = filePath };

        if (root.TryGetProperty("format", out var fmt))
        {
            info.ContainerFormat = fmt.TryGetProperty("format_name", out var fn) ? fn.GetString() ?? "" : "";
            // A missing or unparseable duration, such as N/A, leaves Duration unset.
            if (fmt.TryGetProperty("duration", out var dur) && double.TryParse(dur.GetString(), CultureInfo.InvariantCulture, out var seconds))
                info.Duration = TimeSpan.FromSeconds(seconds);
        }

        if (root.TryGetProperty("streams", out var streams))
        {
            foreach (var stream in streams.EnumerateArray())
            {
                var codecType = stream.TryGetProperty("codec_type", out var type) ? type.GetString() : "";

                // Because of the !info.HasVideo check, the first video stream wins and later video
                // streams do not overwrite its fields.
                if (codecType == "video" && !info.HasVideo)
                {
                    info.HasVideo = true;
                    info.VideoCodec = stream.TryGetProperty("codec_name", out var vc) ? vc.GetString() ?? "" : "";
                    info.Width = stream.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
                    info.Height = stream.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
                    info.FieldOrder = stream.TryGetProperty("field_order", out var fo) ? fo.GetString() ?? "" : "";
                    info.Rotation = ReadRotation(stream);
                    // r_frame_rate is a fraction: "30000/1001" becomes 29.97 with two decimals,
                    // and "25/1" becomes 25.00. A zero denominator leaves FrameRate unset, and a
                    // value without a slash is kept as written.
                    if (stream.TryGetProperty("r_frame_rate", out var fr))
                    {
                        var frStr = fr.GetString() ?? "";
                        if (frStr.Contains('/'))
                        {
                            var parts = frStr.Split('/');
                            if (double.TryParse(parts[0], out var num) && double.TryParse(parts[1], out var den) && den > 0)
                                info.FrameRate = $"{num / den:F2}";
                        }
                        else
                        {
                            info.FrameRate = frStr;
                        }
                    }
                    if (stream.TryGetProperty("bit_rate", out var vbr) && long.TryParse(vbr.GetString(), out var vBitrate))
                        info.VideoBitrate = vBitrate;
                }
                else if (codecType == "audio" && string.IsNullOrEmpty(info.AudioCodec))
                {
                    // The IsNullOrEmpty guard on AudioCodec stops later audio streams from
                    // overwriting the first one once a non-empty codec name has been stored.
                    info.AudioCodec = stream.TryGetProperty("codec_name", out var ac) ? ac.GetString() ?? "" : "";
                    if (stream.TryGetProperty("bit_rate", out var abr) && int.TryParse(abr.GetString(), out var aBitrate))
                        info.AudioBitrate = aBitrate;
                    if (stream.TryGetProperty("sample_rate", out var sr) && int.TryParse(sr.GetString(), out var sampleRate))
                        info.SampleRate = sampleRate;
                    info.Channels = stream.TryGetProperty("channels", out var ch) ? ch.GetInt32() : 0;
                }
                else if (codecType == "subtitle")
                {
                    // Text and image subtitle streams can both be present, which sets both flags.
                    // GetSubtitleArgsAsync and AdviseRotationOutput then take both into account.
                    var subCodec = stream.TryGetProperty("codec_name", out var sc) ? sc.GetString() ?? "" : "";
                    if (IsTextSubtitle(subCodec))
                        info.HasTextSubtitles = true;
                    else
                        info.HasImageSubtitles = true;
                }
            }
        }

        // For files without video, the container bit rate stands in when the audio stream gives
        // none. When video is present the container rate would include the video bits, so it is
        // not used.
        if (info.AudioBitrate == 0 && !info.HasVideo && root.TryGetProperty("format", out var fmtOnly)
            && fmtOnly.TryGetProperty("bit_rate", out var fmtBr) && int.TryParse(fmtBr.GetString(), out var fmtBitrate))
        {
            info.AudioBitrate = fmtBitrate;
        }

        return info;
    }

    /// <summary>
    /// Takes the first side_data_list entry that carries a numeric rotation and normalizes it to
    /// 0–359. For example, -90 rounds to -90, % 360 leaves -90, and adding 360 gives 270; 450 gives
    /// 90. With no side data or no rotation entry the result is 0.
    /// </summary>
    private static int ReadRotation(JsonElement stream)
    {
        if (!stream.TryGetProperty("side_data_list", out var sideData) || sideData.ValueKind != JsonValueKind.Array)
            return 0;

        foreach (var side in sideData.EnumerateArray())
        {
            if (side.TryGetProperty("rotation", out var rotation)
                && rotation.ValueKind == JsonValueKind.Number
                && rotation.TryGetDouble(out var degrees))
            {
                var normalizedDegrees = (int)Math.Round(degrees) % FullTurnDegrees;
                return normalizedDegrees < 0 ? normalizedDegrees + FullTurnDegrees : normalizedDegrees;
            }
        }

        return 0;
    }

    /// <summary>
    /// A case-insensitive membership test. ProbeAsync counts anything outside the text list,
    /// including an empty codec name, as an image subtitle.
    /// </summary>
    public static bool IsTextSubtitle(string subtitleCodec) =>
        TextSubtitleCodecs.Contains(subtitleCodec.ToLowerInvariant());

    public static bool CanCopyVideoToMov(string videoCodec) =>
        MovCopyableVideoCodecs.Contains(videoCodec.ToLowerInvariant());

    /// <summary>
    /// An empty or null audio codec counts as copyable, because there is no audio to carry.
    /// </summary>
    public static bool CanCopyAudioToMov(string audioCodec) =>
        string.IsNullOrEmpty(audioCodec) || MovCopyableAudioCodecs.Contains(audioCodec.ToLowerInvariant());

    private static bool IsRotationUnsafe(string extension) =>
        RotationUnsafeExtensions.Contains(extension.ToLowerInvariant());

    /// <summary>
    /// Decides what to report for a rotated source written to outputExtension. Traced by case: no
    /// rotation gives None. ".mov" gives WrittenAsMov, or WrittenAsMovSubtitlesDropped when
    /// subtitles are kept and image subtitles exist. Any extension other than .mkv or .webm, such
    /// as .mp4, gives None. ".mkv" with a codec that .mov cannot copy gives MovNotPossible. ".mkv"
    /// with h264 and aac gives UnsafeContainer. A non-null outputAudioCodec replaces the probed
    /// audio codec in the copy test.
    /// </summary>
    public static RotationOutputAdvice AdviseRotationOutput(string outputExtension, MediaInfo? info, string? outputAudioCodec = null, bool keepsSubtitles = true)
    {
        if (info == null || !info.HasRotation)
            return RotationOutputAdvice.None;

        if (outputExtension.Equals(RotationSafeExtension, StringComparison.OrdinalIgnoreCase))
        {
            return keepsSubtitles && info.HasImageSubtitles
                ? RotationOutputAdvice.WrittenAsMovSubtitlesDropped
                : RotationOutputAdvice.WrittenAsMov;
        }

        if (!IsRotationUnsafe(outputExtension))
            return RotationOutputAdvice.None;

        // Copy won't be possible in either container (unsupported stream), so MOV wouldn't help - just flag it.
        if (!CanCopyVideoToMov(info.VideoCodec) || !CanCopyAudioToMov(outputAudioCodec ?? info.AudioCodec))
            return RotationOutputAdvice.MovNotPossible;

        return RotationOutputAdvice.UnsafeContainer;
    }

    /// <summary>
    /// Only UnsafeContainer switches the extension to .mov. Every other advice, MovNotPossible
    /// included, keeps the requested extension.
    /// </summary>
    public static string ResolveRotationExtension(string desiredExtension, MediaInfo? info, string? outputAudioCodec = null, bool keepsSubtitles = true) =>
        AdviseRotationOutput(desiredExtension, info, outputAudioCodec, keepsSubtitles) == RotationOutputAdvice.UnsafeContainer
            ? RotationSafeExtension
            : desiredExtension;

    /// <summary>
    /// Subtitle arguments apply only to .mov outputs, and working them out costs one extra ffprobe
    /// of the input. -sn drops every subtitle stream, so when image and text subtitles are both
    /// present the text ones are dropped too. Text-only inputs are converted to mov_text. Any other
    /// case returns an empty string, which leaves the command unchanged.
    /// </summary>
    private async Task<string> GetSubtitleArgsAsync(string outputPath, string inputPath, CancellationToken ct)
    {
        if (!Path.GetExtension(outputPath).Equals(RotationSafeExtension, StringComparison.OrdinalIgnoreCase))
            return "";

        var probe = await ProbeAsync(inputPath, ct);
        if (probe.HasImageSubtitles)
            return DropSubtitlesArgs;
        return probe.HasTextSubtitles ? MovTextSubtitleArgs : "";
    }

    /// <summary>
    /// Joins files end to end without re-encoding the video. The summed input durations drive
    /// progress. An input whose duration cannot be read adds 0, and a total of 0 suppresses
    /// progress until the final 100. At least one input is needed, because inputPaths[0] is read on
    /// both paths.
    /// </summary>
    public async Task<string> MergeAsync(IReadOnlyList<string> inputPaths, string outputPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Calculate total duration for progress
        double totalSeconds = 0;
        foreach (var input in inputPaths)
        {
            var dur = await GetDurationAsync(input, ct);
            totalSeconds += dur;
        }

        // VOB sources are joined with the concat protocol.
        if (inputPaths.All(IsVobFile))
        {
            // The concat protocol joins the VOB files byte for byte, for example
            // "concat:a.vob|b.vob". +genpts generates timestamps the joined stream lacks. Only
            // video and audio are mapped, and the audio arguments come from the first file alone.
            string concatInput = "concat:" + string.Join("|", inputPaths);
            string audioCodecArgs = await GetVobAudioCodecArgsAsync(inputPaths[0], ct);
            string mergeArgs = $"-fflags +genpts -i \"{concatInput}\" -map 0:v -map 0:a {audioCodecArgs} -y \"{outputPath}\"";
            var (vobExit, vobErr, _) = await RunProcessAsync(_ffmpegPath, mergeArgs, line =>
            {
                ReportTimeProgress(line, totalSeconds, progress);
            }, ct);

            if (vobExit != 0)
                throw new InvalidOperationException($"Merge failed: {GetLastLines(vobErr, 3)}");

            progress?.Report(100);
            return outputPath;
        }

        // Write concat file (ffmpeg concat demuxer)
        var listFile = Path.Combine(Path.GetTempPath(), $"videoforge_concat_{Environment.ProcessId}.txt");
        try
        {
            // Each path becomes a concat demuxer line with forward slashes. Single quotes are
            // closed, escaped and reopened, so it's.mp4 is written as it'\''s.mp4. The list file
            // sits in the temp folder, named by process id, and -safe 0 lets it name absolute
            // paths.
            var lines = inputPaths.Select(p => $"file '{p.Replace("\\", "/").Replace("'", "'\\''")}'");
            await File.WriteAllLinesAsync(listFile, lines, ct);

            // Subtitle handling is decided from the first input alone.
            string subtitleArgs = await GetSubtitleArgsAsync(outputPath, inputPaths[0], ct);
            var args = $"-f concat -safe 0 -i \"{listFile}\" -c copy {subtitleArgs} -y \"{outputPath}\"";
            var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, args, line =>
            {
                ReportTimeProgress(line, totalSeconds, progress);
            }, ct);

            if (exitCode != 0)
                throw new InvalidOperationException($"Merge failed: {GetLastLines(stdErr, 3)}");

            progress?.Report(100);
            return outputPath;
        }
        finally
        {
            // Deleting the list file is best effort, so a failure here never replaces the merge
            // result or its exception.
            try { File.Delete(listFile); } catch { }
        }
    }

    /// <summary>
    /// Probes the first audio stream of the first VOB as key=value lines. A missing or non-numeric
    /// bits_per_raw_sample keeps the 16-bit default. The ffprobe exit code is not checked, so empty
    /// output leaves codecName empty and yields -c copy. For pcm_dvd, 24 bits maps to pcm_s24le and
    /// 16 bits to pcm_s16le, while video is still copied.
    /// </summary>
    private async Task<string> GetVobAudioCodecArgsAsync(string vobPath, CancellationToken ct)
    {
        var args = $"-v quiet -select_streams a:0 -show_entries stream=codec_name,bits_per_raw_sample -of default=noprint_wrappers=1:nokey=0 \"{vobPath}\"";
        var (_, _, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);
        string codecName = "";
        int bitsPerSample = Pcm16MaxBitDepth;
        foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split stops at the first '=', so a value containing '=' stays whole. Lines
            // without '=' are skipped.
            var parts = line.Split('=', 2);
            if (parts.Length != 2)
                continue;
            var key = parts[0].Trim();
            var value = parts[1].Trim();
            if (key == "codec_name")
            {
                codecName = value;
            }
            else if (key == "bits_per_raw_sample"
                     && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedBits))
            {
                bitsPerSample = parsedBits;
            }
        }

        if (codecName != PcmDvdCodec)
            return "-c copy";

        string encoder = bitsPerSample > Pcm16MaxBitDepth ? Pcm24Encoder : Pcm16Encoder;
        return $"-c:v copy -c:a {encoder}";
    }

    /// <summary>
    /// Combines the first video stream of videoPath with the first audio stream of audioPath,
    /// copying the video. .mp4 outputs always re-encode the audio to AAC. .mov outputs re-encode
    /// only when the audio codec cannot be copied into .mov, and because || short-circuits, the
    /// audio probe runs only for .mov. Progress is measured against the video duration.
    /// </summary>
    public async Task MuxAsync(string videoPath, string audioPath, string outputPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        double totalSeconds = await GetDurationAsync(videoPath, ct);

        string extension = Path.GetExtension(outputPath).ToLowerInvariant();
        bool shouldReencode = extension == Mp4Extension
            || (extension == RotationSafeExtension && !CanCopyAudioToMov((await ProbeAsync(audioPath, ct)).AudioCodec));
        string audioEncoderArgs = shouldReencode ? MuxAudioEncoderArgs : CopyAudioArgs;

        var args = $"-i \"{videoPath}\" -i \"{audioPath}\" -map 0:v:0 -map 1:a:0 -c:v copy {audioEncoderArgs} -y \"{outputPath}\"";
        var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, args, line =>
        {
            ReportTimeProgress(line, totalSeconds, progress);
        }, ct);

        if (exitCode != 0)
            throw new InvalidOperationException($"Mux failed: {GetLastLines(stdErr, 3)}");

        progress?.Report(100);
    }

    /// <summary>
    /// Picks an extension that can hold a stream-copied track of the given codec, ignoring case.
    /// Codecs not listed, pcm_f64le among them, fall back to .mka, the Matroska audio container.
    /// </summary>
    public static string AudioExtensionForCodec(string codec) => codec.ToLowerInvariant() switch
    {
        "aac" => ".m4a",
        "mp3" => ".mp3",
        "opus" => ".opus",
        "vorbis" => ".ogg",
        "flac" => ".flac",
        "ac3" => ".ac3",
        "eac3" => ".eac3",
        "alac" => ".m4a",
        "pcm_s16le" or "pcm_s24le" or "pcm_s32le" or "pcm_f32le" => ".wav",
        _ => ".mka",
    };

    /// <summary>
    /// Writes only the first audio stream (-vn). A format of "wav" forces 16-bit PCM. Any other
    /// value copies the stream, so outputPath's extension must suit the source codec, which
    /// AudioExtensionForCodec provides.
    /// </summary>
    public async Task DemuxAudioAsync(string videoPath, string outputPath, string format, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        double totalSeconds = await GetDurationAsync(videoPath, ct);

        string codecArgs = format == "wav" ? $"-c:a {Pcm16Encoder}" : CopyAudioArgs;
        var args = $"-i \"{videoPath}\" -map 0:a:0 -vn {codecArgs} -y \"{outputPath}\"";
        var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, args, line =>
        {
            ReportTimeProgress(line, totalSeconds, progress);
        }, ct);

        if (exitCode != 0)
            throw new InvalidOperationException($"Demux failed: {GetLastLines(stdErr, 3)}");

        progress?.Report(100);
    }

    /// <summary>
    /// Returns the time, counted from the file start, of the last video keyframe at or before
    /// targetSeconds. Example with a target of 100 s and a 1.4 s start offset: the 20 s window
    /// reads 81.400%101.401, the 60 s window reads from 41.400, and the 180 s window is clamped to
    /// start at 0 and reads 1.400%101.401. A miss in a window that already starts at 0 ends the
    /// search with 0.
    /// </summary>
    public async Task<double> FindKeyframeBeforeAsync(string filePath, double targetSeconds, CancellationToken ct = default)
    {
        // Try progressively larger back-windows so a GOP longer than the window can still be found;
        // a miss in all windows falls back to 0.
        double offset = await GetStartTimeAsync(filePath, ct);
        foreach (int windowSeconds in new[] { 20, 60, 180 })
        {
            double start = Math.Max(0, targetSeconds - windowSeconds);
            var startArg = (start + offset).ToString("F3", CultureInfo.InvariantCulture);
            // The 1 ms margin keeps a keyframe lying exactly on the target inside the interval
            // despite the three-decimal formatting.
            var endArg = (targetSeconds + offset + 0.001).ToString("F3", CultureInfo.InvariantCulture);
            var args = $"-v quiet -select_streams v:0 -skip_frame nokey -show_entries frame=best_effort_timestamp_time " +
                       $"-of csv=p=0 -read_intervals {startArg}%{endArg} \"{filePath}\"";
            var (_, _, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);

            var times = ParseKeyframeTimes(stdout, offset);
            // ffprobe lists frames in file order, so Last picks the latest qualifying keyframe. -1
            // marks that no keyframe qualified.
            double hit = times.Where(t => t <= targetSeconds + 0.001).DefaultIfEmpty(-1).Last();
            if (hit >= 0)
                return hit;
            if (start <= 0)
                break;  // Already probed from file start - nothing further to widen into.
        }
        return 0;
    }

    /// <summary>
    /// Mirrors FindKeyframeBeforeAsync. The window runs forward from targetSeconds, capped at
    /// duration, and First picks the earliest keyframe at or after the target. With a target of 95
    /// s and a duration of 100 s, the first window already ends at 100, so a miss stops the loop
    /// and returns duration, and the cut runs to the end of the file.
    /// </summary>
    public async Task<double> FindKeyframeAfterAsync(string filePath, double targetSeconds, double duration, CancellationToken ct = default)
    {
        double offset = await GetStartTimeAsync(filePath, ct);
        foreach (int windowSeconds in new[] { 20, 60, 180 })
        {
            double start = targetSeconds;
            double end = Math.Min(targetSeconds + windowSeconds, duration);

            var startArg = (start + offset).ToString("F3", CultureInfo.InvariantCulture);
            var endArg = (end + offset).ToString("F3", CultureInfo.InvariantCulture);
            var args = $"-v quiet -select_streams v:0 -skip_frame nokey -show_entries frame=best_effort_timestamp_time " +
                       $"-of csv=p=0 -read_intervals {startArg}%{endArg} \"{filePath}\"";
            var (_, _, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);

            var times = ParseKeyframeTimes(stdout, offset);
            double hit = times.Where(t => t >= targetSeconds - 0.001).DefaultIfEmpty(-1).First();
            if (hit >= 0)
                return hit;
            if (end >= duration)
                break;  // Already probed through file end - nothing further to widen into.
        }
        return duration;
    }

    /// <summary>
    /// -read_intervals and the frame times count in the file's own timestamps, which start at the
    /// format's start time (1.4 s or later for .ts/.mts), while -ss counts from the file's start.
    /// The times are returned counted from the start, as the cut expects.
    /// </summary>
    private static List<double> ParseKeyframeTimes(string output, double offset)
    {
        var result = new List<double>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // csv=p=0 prints one time per line, sometimes with a trailing comma. Lines that do not
            // parse, such as N/A, are skipped. Subtracting offset turns 61.400 with a 1.4 s start
            // time into 60.0.
            var trimmed = line.Trim().TrimEnd(',');
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
                result.Add(t - offset);
        }
        return result;
    }

    /// <summary>
    /// Cuts without re-encoding, so the range widens outward to keyframes. For example, a request
    /// for 62.3–95.0 s with keyframes at 60.0 s and 96.5 s produces -ss 60.000 -t 36.500. When no
    /// keyframe is found, kfStart falls back to 0 and kfEnd to duration.
    /// </summary>
    public async Task<string> ExtractAsync(string inputPath, double startSeconds, double endSeconds, string outputPath, double duration, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        progress?.Report(Lang.Get("DetectingKeyframes"));
        double kfStart = await FindKeyframeBeforeAsync(inputPath, startSeconds, ct);
        double kfEnd = await FindKeyframeAfterAsync(inputPath, endSeconds, duration, ct);

        progress?.Report(Lang.Get("Extracting", SecondsToTime(kfStart), SecondsToTime(kfEnd)));

        var ssArg = kfStart.ToString("F3", CultureInfo.InvariantCulture);
        var tArg = (kfEnd - kfStart).ToString("F3", CultureInfo.InvariantCulture);

        // For .mov outputs this probes the input once more, so it runs before the command string
        // is built.
        string subtitleArgs = await GetSubtitleArgsAsync(outputPath, inputPath, ct);
        // -ss before -i seeks the input, and with -c copy the cut begins on the keyframe found
        // above. -t is the keyframe-to-keyframe length; after -i it also trims the chapters copied
        // from the source to the cut.
        var args = $"-ss {ssArg} -i \"{inputPath}\" -t {tArg} -c copy {subtitleArgs} -avoid_negative_ts 1 -y \"{outputPath}\"";
        // -avoid_negative_ts 1 shifts the copied timestamps so the output does not begin with
        // negative ones.
        var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, args, ct: ct);

        if (exitCode != 0)
            throw new InvalidOperationException($"Extract failed: {GetLastLines(stdErr, 3)}");

        progress?.Report(Lang.Get("ExtractComplete"));
        return outputPath;
    }

    // ==================== Audio Analysis ====================

    public async Task<AudioAnalysis> AnalyzeAsync(string filePath, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Measures the loudness of the first audio stream with ebur128 and throws the decoded
        // audio away through the null muxer. The summary that ebur128 prints to stderr is parsed
        // afterwards. -probesize 32768 and -analyzeduration 0 shorten input probing. An input
        // without audio fails the -map, and the nonzero exit throws.
        progress?.Report(Lang.Get("Analyzing"));

        // -vn keeps the video decoder idle (the ebur128 null-output pass is pure audio analysis) and
        // -map 0:a:0 pins the first audio stream.
        var analyzeArgs = $"-nostdin -nostats -hide_banner -probesize 32768 -analyzeduration 0 " +
                          $"-vn -i \"{filePath}\" -map 0:a:0 -threads {Environment.ProcessorCount} " +
                          $"-af ebur128=peak=true:framelog=quiet -f null -";
        var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, analyzeArgs, ct: ct);

        if (exitCode != 0)
            throw new InvalidOperationException($"Analysis failed: {GetLastLines(stdErr, 3)}");

        var analysis = ParseEbur128Summary(stdErr);

        progress?.Report(Lang.Get("AnalyzeComplete"));
        return analysis;
    }

    /// <summary>
    /// Scans backwards for the last "Summary:" marker and reads only the lines after it, so earlier
    /// output cannot supply values. Each line is tested against integrated loudness, loudness range
    /// and peak, in that order. A value whose line is missing keeps the AudioAnalysis default. A
    /// matched number parses, because the pattern admits only digits, one dot and a leading minus.
    /// </summary>
    private static AudioAnalysis ParseEbur128Summary(string stdErr)
    {
        var analysis = new AudioAnalysis();

        // Find the "Summary:" section
        var lines = stdErr.Split('\n');
        int summaryStart = -1;
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            if (lines[i].Contains("Summary:"))
            {
                summaryStart = i + 1;
                break;
            }
        }

        if (summaryStart >= 0)
        {
            for (int i = summaryStart; i < lines.Length; i++)
            {
                var line = lines[i];
                // Matches a line such as "I:         -23.0 LUFS" and yields -23.0. The LRA pattern
                // needs "LRA:" itself, so the "LRA low:" and "LRA high:" lines do not match it.
                var iMatch = LufsRegex().Match(line);
                if (iMatch.Success)
                {
                    analysis.IntegratedLoudness = double.Parse(iMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    continue;
                }

                var lraMatch = LraRegex().Match(line);
                if (lraMatch.Success)
                {
                    analysis.LoudnessRange = double.Parse(lraMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    continue;
                }

                var peakMatch = PeakRegex().Match(line);
                if (peakMatch.Success)
                {
                    analysis.TruePeak = double.Parse(peakMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                }
            }
        }

        return analysis;
    }

    [GeneratedRegex(@"I:\s+(-?\d+\.?\d*)\s+LUFS")]
    private static partial Regex LufsRegex();

    [GeneratedRegex(@"LRA:\s+(-?\d+\.?\d*)\s+LU")]
    private static partial Regex LraRegex();

    [GeneratedRegex(@"Peak:\s+(-?\d+\.?\d*)\s+dBFS")]
    private static partial Regex PeakRegex();

    /// <summary>
    /// Matches ffmpeg's progress field, for example time=00:01:30.50, capturing two-digit hours,
    /// minutes and seconds plus hundredths.
    /// </summary>
    [GeneratedRegex(@"time=(\d{2}):(\d{2}):(\d{2})\.(\d{2})")]
    private static partial Regex TimeProgressRegex();

    // ==================== Audio Volume Processing ====================

    public async Task<(string outputPath, AudioAnalysis analysis)> ProcessVolumeAsync(
        string inputPath,
        string outputPath,
        ProcessingMode mode,
        double targetValue,
        double truePeakLimit,
        MediaInfo info,
        AudioAnalysis analysis,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // LufsTarget runs a two-pass loudnorm toward targetValue with truePeakLimit as the
        // ceiling. Every other mode ignores targetValue and applies a fixed gain worked out from
        // analysis, which must describe inputPath.
        return mode == ProcessingMode.LufsTarget
            ? await ProcessLoudnormAsync(inputPath, outputPath, targetValue, truePeakLimit, info, progress, ct)
            : await ProcessTruePeakAsync(inputPath, outputPath, truePeakLimit, info, analysis, progress, ct);
    }

    private async Task<(string outputPath, AudioAnalysis analysis)> ProcessTruePeakAsync(
        string inputPath,
        string outputPath,
        double targetPeak,
        MediaInfo info,
        AudioAnalysis analysis,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // One static gain moves the measured true peak onto the target. A peak of -4.5 dBFS with a
        // target of -1.0 gives +3.5 dB, written as volume=3.500000dB, and a source that peaks
        // above the target gets a negative gain. aformat first converts the audio to 32-bit float.
        double gainDb = targetPeak - analysis.TruePeak;
        string audioFilter = $"aformat=sample_fmts=flt,volume={gainDb.ToString("F6", CultureInfo.InvariantCulture)}dB";
        var resultAnalysis = await RunVolumeEncode(inputPath, outputPath, audioFilter, info, progress, ct);
        return (outputPath, resultAnalysis);
    }

    private async Task<(string outputPath, AudioAnalysis analysis)> ProcessLoudnormAsync(
        string inputPath,
        string outputPath,
        double targetI,
        double truePeakLimit,
        MediaInfo info,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // The targets are written with one decimal, so -16.04 appears as -16.0 in the filter
        // string.
        var targetIStr = targetI.ToString("F1", CultureInfo.InvariantCulture);
        var targetTPStr = truePeakLimit.ToString("F1", CultureInfo.InvariantCulture);
        progress?.Report(0);

        // Pass 1: Analyze
        double totalSeconds = info.Duration.TotalSeconds;
        // Pass 1 fills 0–50 % of the caller's progress and pass 2 fills 50–100 %. For example, a
        // pass-2 line at 40 % is reported as 70.
        var pass1Progress = new Progress<double>(p => progress?.Report(p * 0.5));

        var analyzeFilter = $"loudnorm=I={targetIStr}:TP={targetTPStr}:print_format=json";
        var analyzeArgs = $"-nostdin -hide_banner -probesize 32768 -analyzeduration 0 " +
                          $"-i \"{inputPath}\" -map 0:a:0 -vn -threads {Environment.ProcessorCount} " +
                          $"-af \"{analyzeFilter}\" -f null -";

        var (pass1Exit, pass1Err, _) = await RunProcessAsync(_ffmpegPath, analyzeArgs, line =>
        {
            ReportTimeProgress(line, totalSeconds, pass1Progress);
        }, ct);

        if (pass1Exit != 0)
            throw new InvalidOperationException($"Loudnorm pass 1 failed: {GetLastLines(pass1Err, 3)}");

        // Parse JSON output from pass 1 (ffmpeg writes it to stderr)
        int jsonStart = pass1Err.LastIndexOf('{');
        int jsonEnd = pass1Err.LastIndexOf('}');
        if (jsonStart < 0 || jsonEnd < 0 || jsonEnd <= jsonStart)
            throw new InvalidOperationException("Failed to parse loudnorm measurement output");

        using var doc = JsonDocument.Parse(pass1Err.Substring(jsonStart, jsonEnd + 1 - jsonStart));
        var measured = doc.RootElement;
        // The measured values are JSON strings and are pasted into pass 2 verbatim. GetProperty
        // throws KeyNotFoundException when a field is absent.
        var inputI = measured.GetProperty("input_i").GetString();
        var inputTP = measured.GetProperty("input_tp").GetString();
        var inputLRA = measured.GetProperty("input_lra").GetString();
        var inputThresh = measured.GetProperty("input_thresh").GetString();
        var targetOffset = measured.GetProperty("target_offset").GetString();

        // Pass 2: Apply
        string filterPass2 = $"aformat=sample_fmts=flt,loudnorm=I={targetIStr}:TP={targetTPStr}" +
                             $":measured_I={inputI}:measured_TP={inputTP}" +
                             $":measured_LRA={inputLRA}:measured_thresh={inputThresh}:offset={targetOffset}" +
                             $",aresample={info.SampleRate}";

        // Pass 2 repeats loudnorm with the pass-1 measurements, and aresample brings the output
        // back to the probed source sample rate. RunVolumeEncode measures the result again, and
        // that measurement is what this method returns.
        var pass2Progress = new Progress<double>(p => progress?.Report(50 + p * 0.5));
        var resultAnalysis = await RunVolumeEncode(inputPath, outputPath, filterPass2, info, pass2Progress, ct);
        return (outputPath, resultAnalysis);
    }

    /// <summary>
    /// Runs the filter, the encode and the re-measurement in one ffmpeg call. asplit sends the
    /// processed audio two ways: [out] goes to the encoded file, and [ana] goes through ebur128
    /// into a second output to the null muxer. The returned AudioAnalysis therefore describes the
    /// filtered audio that was handed to the encoder. Video, when the probe found any, is copied
    /// from the first video stream, and streams that are not mapped are left out.
    /// </summary>
    private async Task<AudioAnalysis> RunVolumeEncode(
        string inputPath,
        string outputPath,
        string audioFilter,
        MediaInfo info,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        string audioEncoderArgs = GetAudioEncoderArgs(info);
        // One decode/resample/filter graph feeds both the encoder and the post-encode analysis pass (asplit).
        string filterComplex = $"[0:a:0]{audioFilter},asplit=2[out][ana];[ana]ebur128=peak=true:framelog=quiet[eburnull]";
        string outputArgs = info.HasVideo
            ? $"-map 0:v:0 -c:v copy -map [out] {audioEncoderArgs}"
            : $"-map [out] {audioEncoderArgs}";
        // -y and outputPath close the file output's option group, so the -map [eburnull] -f null -
        // after them forms a separate second output.
        string encodeArgs = $"-nostdin -hide_banner -probesize 32768 -analyzeduration 0 " +
                            $"-i \"{inputPath}\" -filter_complex \"{filterComplex}\" " +
                            $"{outputArgs} -threads {Environment.ProcessorCount} -y \"{outputPath}\" " +
                            $"-map [eburnull] -f null -";

        double totalSeconds = info.Duration.TotalSeconds;
        var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, encodeArgs, line =>
        {
            ReportTimeProgress(line, totalSeconds, progress);
        }, ct);

        if (exitCode != 0)
            throw new InvalidOperationException($"Volume processing failed: {GetLastLines(stdErr, 3)}");

        progress?.Report(100);

        return ParseEbur128Summary(stdErr);
    }

    /// <summary>
    /// Chooses the encoder for processed audio from the source codec family. The bitrate is the
    /// probed audio bitrate, or 192000 when it is unknown. 128000 gives 128k for every lossy
    /// encoder, while 448000 gives 448k for MP3, Vorbis and Opus but is capped to 320k for AAC. PCM
    /// sources become 32-bit float PCM, and FLAC is encoded with 32-bit samples; neither gets a
    /// bitrate.
    /// </summary>
    private static string GetAudioEncoderArgs(MediaInfo info)
    {
        int bitrateBps = info.AudioBitrate > 0 ? info.AudioBitrate : 192000; // 192k default
        string bitrateKbps = $"{bitrateBps / 1000}k";
        string aacBitrateKbps = $"{Math.Min(bitrateBps, 320000) / 1000}k"; // AAC max 320k

        // "vorbis" must stay distinct for .ogg output (ResolveVolumeAudioCodec) - falling through
        // to default aac_mf here would encode AAC-in-OGG, which isn't valid.
        return ResolveVolumeAudioCodec(info.AudioCodec) switch
        {
            "pcm_f32le" => "-c:a pcm_f32le",
            "flac" => "-c:a flac -sample_fmt s32",
            "mp3" => $"-c:a libmp3lame -b:a {bitrateKbps}",
            "vorbis" => $"-c:a libvorbis -b:a {bitrateKbps}",
            "opus" => $"-c:a libopus -b:a {bitrateKbps}",
            _ => $"-c:a aac_mf -b:a {aacBitrateKbps}",
        };
    }

    /// <summary>
    /// Maps a source audio codec to the codec the volume path writes, ignoring case. Every listed
    /// integer or float PCM becomes pcm_f32le. flac, mp3, vorbis and opus stay as they are.
    /// Everything else, including ac3, alac and an empty name, becomes aac.
    /// </summary>
    public static string ResolveVolumeAudioCodec(string inputAudioCodec)
    {
        return inputAudioCodec.ToLowerInvariant() switch
        {
            "pcm_s16le" or "pcm_s24le" or "pcm_s32le" or "pcm_f32le" or "pcm_f64le" => "pcm_f32le",
            "flac" => "flac",
            "mp3" => "mp3",
            "vorbis" => "vorbis",
            "opus" => "opus",
            _ => "aac",
        };
    }

    // ==================== Per-Vendor GPU Encode ====================

    // Each vendor encoder pairs with its own GPU scale filter.
    private static readonly Dictionary<HwVendor, (string filterName, string scaleTemplate, string testHwAccelArgs)[]> VendorScaleFilters = new()
    {
        [HwVendor.Nvenc] = [("scale_cuda", "scale_cuda={0}:{1}", "-hwaccel cuda -hwaccel_output_format cuda")],
        [HwVendor.Amf] = [("vpp_amf", "vpp_amf=w={0}:h={1}", "-hwaccel d3d11va -init_hw_device d3d11va=dx11 -init_hw_device amf=amf@dx11 -filter_hw_device amf")],
        [HwVendor.Qsv] = [("scale_qsv", "scale_qsv=w={0}:h={1}", "-hwaccel qsv -hwaccel_output_format qsv")],
    };

    /// <summary>
    /// Tests each vendor's GPU scale filter on one frame of inputPath and stores the first
    /// candidate that works, or null, under that vendor in AvailableScaleFilters. Each vendor list
    /// holds exactly one candidate, so the stored value is that candidate or null. Vendors are
    /// tested one after another, each starting its own ffmpeg process, and every call rewrites all
    /// three entries. EncodeAsync reads this table, so GPU scaling is chosen only after this has
    /// run.
    /// </summary>
    public async Task DetectScaleFiltersAsync(string inputPath)
    {
        foreach (var (vendor, candidates) in VendorScaleFilters)
        {
            (string filterName, string scaleTemplate, string testHwAccelArgs)? best = null;
            foreach (var (filterName, scaleTemplate, testHwAccelArgs) in candidates)
            {
                if (await TestScaleFilterAsync(inputPath, filterName, testHwAccelArgs))
                {
                    best = (filterName, scaleTemplate, testHwAccelArgs);
                    break;
                }
            }
            AvailableScaleFilters[vendor] = best;
        }
    }

    /// <summary>
    /// A filter passes when ffmpeg exits with 0 and stderr contains the padded progress text
    /// "frame=    1". scale_cuda takes a positional width:height, while the other two take named w=
    /// and h=. Output goes to the NUL device, and any exception, such as an executable that cannot
    /// start, counts as a failure.
    /// </summary>
    private async Task<bool> TestScaleFilterAsync(string inputPath, string filterName, string hwAccelArgs)
    {
        try
        {
            string scaleArgs = filterName == "scale_cuda" ? $"{filterName}=128:128" : $"{filterName}=w=128:h=128";
            var args = $"{hwAccelArgs} -i \"{inputPath}\" -frames:v 1 -vf {scaleArgs} -f null NUL";
            var psi = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(psi);
            if (process == null) return false;
            // Both pipes are drained concurrently before the wait for exit, so neither pipe can
            // fill up and stall the child process.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(stdoutTask, stderrTask);
            await process.WaitForExitAsync();
            var stderr = stderrTask.Result;
            return process.ExitCode == 0 && stderr.Contains("frame=    1");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Encodes one second of a 256x256 synthetic nullsrc with the named encoder at 1000 kbit/s into
    /// NUL. Exit code 0 means the encoder exists and opened on this machine, and any exception
    /// counts as unavailable.
    /// </summary>
    public async Task<bool> TestEncoderAsync(string encoderName)
    {
        try
        {
            var args = $"-f lavfi -i nullsrc=s=256x256:d=1 -t 1 -c:v {encoderName} -b:v 1000k -f null NUL";
            var psi = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(psi);
            if (process == null) return false;
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(stdoutTask, stderrTask);
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds and runs one ffmpeg transcode from EncodeSettings. settings.Resolution is null,
    /// "original", or WIDTHxHEIGHT such as "1280x720", which is split at 'x' into the two scale
    /// arguments. The input's chapters are copied with -map_chapters 0, audio handling comes
    /// verbatim from settings.AudioArgs, and stderr drives progress against totalDurationSeconds.
    /// </summary>
    public async Task EncodeAsync(
        string inputPath,
        string outputPath,
        EncodeSettings settings,
        double totalDurationSeconds,
        IProgress<double>? progress = null,
        Action<string>? logLine = null,
        CancellationToken ct = default)
    {
        var vendor = settings.Vendor;
        bool useScale = settings.Resolution is not null and not "original";
        var resParts = useScale ? settings.Resolution!.Split('x') : null;

        // MPEG-2 and interlaced sources are decoded on the CPU.
        bool forceCpuDecode = settings.SourceVideoCodec?.ToLowerInvariant() == "mpeg2video" || settings.Deinterlace;
        // A GPU scale filter is used only when four conditions hold: a hardware vendor is set, a
        // resize is requested, CPU decode is not forced, and DetectScaleFiltersAsync recorded a
        // filter. In every other case scaleFilter is null, and a requested resize uses the CPU
        // scale filter.
        var scaleFilter = vendor != HwVendor.None && useScale && !forceCpuDecode
            ? AvailableScaleFilters.GetValueOrDefault(vendor)
            : null;

        string? scaleResult = null;
        if (useScale)
        {
            // For 1280x720, Nvenc gives scale_cuda=1280:720, Amf gives vpp_amf=w=1280:h=720, and
            // the CPU path gives scale=1280:720.
            scaleResult = scaleFilter != null
                ? string.Format(scaleFilter.Value.scaleTemplate, resParts![0], resParts[1])
                : $"scale={resParts![0]}:{resParts[1]}";
        }

        string? deinterlaceResult = settings.Deinterlace ? "bwdif=mode=send_frame:parity=auto" : null;

        // There are four decode setups. With no vendor, or with CPU decode forced, decoding is
        // software only. When a GPU scale filter runs, the hwaccel arguments that passed its test
        // are reused. Without a resize, the GPU decodes and keeps frames in GPU memory. When the
        // CPU scale filter must read the frames, the GPU decodes without -hwaccel_output_format,
        // so the frames come back to system memory.
        string hwAccelArgs;
        if (vendor == HwVendor.None || forceCpuDecode)
        {
            hwAccelArgs = "";
        }
        else if (useScale && scaleFilter != null)
        {
            hwAccelArgs = scaleFilter.Value.testHwAccelArgs + " ";
        }
        else if (!useScale)
        {
            hwAccelArgs = vendor switch
            {
                HwVendor.Nvenc => "-hwaccel cuda -hwaccel_output_format cuda ",
                HwVendor.Amf => "-hwaccel d3d11va -hwaccel_output_format d3d11 ",
                HwVendor.Qsv => "-hwaccel qsv -hwaccel_output_format qsv ",
                _ => "",
            };
        }
        else
        {
            hwAccelArgs = vendor switch
            {
                HwVendor.Nvenc => "-hwaccel cuda ",
                HwVendor.Amf => "-hwaccel d3d11va ",
                HwVendor.Qsv => "-hwaccel qsv ",
                _ => "",
            };
        }

        // The extra hardware frames are added only when some -hwaccel option is present, never on
        // the software path.
        if (hwAccelArgs.Length > 0)
            hwAccelArgs = "-extra_hw_frames 64 " + hwAccelArgs;

        // Deinterlacing runs before scaling, and with neither filter no -vf is written.
        var filters = new[] { deinterlaceResult, scaleResult }.Where(f => !string.IsNullOrEmpty(f)).ToArray();
        string filterArg = filters.Length > 0 ? " -vf " + string.Join(",", filters) : "";

        var presetArg = settings.Preset != null ? $" -preset {settings.Preset}" : "";
        // A FrameRate of null or "original" keeps the source rate. Any other value is passed to -r
        // unchanged.
        var frArg = settings.FrameRate != null && settings.FrameRate != "original" ? $" -r {settings.FrameRate}" : "";
        var threadsArg = $" -threads {settings.Threads}";
        var speedOpts = BuildVendorSpeedOpts(settings);

        var args =
            $"{hwAccelArgs}-i \"{inputPath}\" -map_chapters 0 " +
            $"-c:v {settings.Encoder}{presetArg}{speedOpts} -b:v {settings.BitrateKbps}k{filterArg}{frArg}{threadsArg} " +
            $"{settings.AudioArgs} -y \"{outputPath}\"";

        if (useScale)
        {
            logLine?.Invoke("Scale filter: " + (scaleFilter != null ? scaleFilter.Value.filterName + " (GPU)" : "scale (CPU)"));
        }
        logLine?.Invoke($"ffmpeg {args}");

        // The log file beside the output is optional: if it cannot be opened, the encode runs
        // without it. AutoFlush keeps it current if the process is killed.
        StreamWriter? fileLog = null;
        try
        {
            // The log is named outputPath plus ".log" and overwrites any earlier one. It is
            // written as UTF-8 without a BOM and starts with the local start time and the full
            // command line.
            fileLog = new StreamWriter(outputPath + ".log", false, new UTF8Encoding(false)) { AutoFlush = true };
            await fileLog.WriteLineAsync($"# {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            await fileLog.WriteLineAsync($"ffmpeg {args}");
            await fileLog.WriteLineAsync();
        }
        catch { fileLog?.Dispose(); fileLog = null; }

        try
        {
            // The callback runs on the stderr reader task, one line at a time, while ffmpeg is
            // still running.
            var (exitCode, _, _) = await RunProcessAsync(_ffmpegPath, args, line =>
            {
                ReportTimeProgress(line, totalDurationSeconds, progress);

                // Every line goes to the file; only frame, stream and error lines go to logLine.
                fileLog?.WriteLine(line);
                // This is a plain substring test, so any line containing "frame=", "Stream",
                // "Error" or "error" is forwarded to logLine.
                if (line.Contains("frame=") || line.Contains("Stream") || line.Contains("Error") || line.Contains("error"))
                    logLine?.Invoke(line);
            }, ct);

            // The exception carries only the exit code; the details are in the .log file beside
            // the output.
            if (exitCode != 0)
                throw new InvalidOperationException(Lang.Get("FfmpegError", exitCode));

            progress?.Report(100);
        }
        finally
        {
            // The log is closed after success, failure or cancellation alike.
            fileLog?.Dispose();
        }
    }

    /// <summary>
    /// Adds vendor speed options keyed to the chosen preset. Amf always gets -usage transcoding,
    /// and the "speed" preset also turns off pre-encode, pre-analysis, VBAQ and HRD enforcement.
    /// Nvenc presets p1 and p2 get low-latency tuning without adaptive quantization. Qsv veryfast
    /// and faster turn on low-power mode. Other presets and vendors add nothing. A non-empty result
    /// starts with a space because it is appended right after the preset argument.
    /// </summary>
    private static string BuildVendorSpeedOpts(EncodeSettings s)
    {
        var preset = s.Preset ?? "";
        return s.Vendor switch
        {
            HwVendor.Amf => preset == "speed"
                ? " -usage transcoding -preencode false -preanalysis false -vbaq false -enforce_hrd false"
                : " -usage transcoding",
            HwVendor.Nvenc => (preset is "p1" or "p2")
                ? " -tune ll -spatial-aq 0 -temporal-aq 0"
                : "",
            HwVendor.Qsv => (preset is "veryfast" or "faster")
                ? " -low_power 1"
                : "",
            _ => "",
        };
    }

    /// <summary>
    /// Reads chapters with ffprobe. A failed probe yields an empty list instead of an exception. A
    /// chapter with no start_time, or one that cannot be parsed, starts at 0, and a chapter without
    /// a title tag gets an empty name. Chapters keep ffprobe's order, and their end times are not
    /// kept.
    /// </summary>
    public async Task<List<ChapterInfo>> ExtractChaptersAsync(string filePath, CancellationToken ct = default)
    {
        var args = $"-v quiet -print_format json -show_chapters \"{filePath}\"";
        var (exitCode, _, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);

        var chapters = new List<ChapterInfo>();
        if (exitCode != 0)
            return chapters;

        using var doc = JsonDocument.Parse(stdout);
        if (doc.RootElement.TryGetProperty("chapters", out var chaptersArr))
        {
            foreach (var ch in chaptersArr.EnumerateArray())
            {
                double startTime = 0;
                if (ch.TryGetProperty("start_time", out var st))
                    double.TryParse(st.GetString(), CultureInfo.InvariantCulture, out startTime);

                string name = "";
                if (ch.TryGetProperty("tags", out var tags) && tags.TryGetProperty("title", out var titleEl))
                    name = titleEl.GetString() ?? "";

                chapters.Add(new ChapterInfo
                {
                    Time = TimeSpan.FromSeconds(startTime),
                    Name = name,
                });
            }
        }

        return chapters;
    }

    /// <summary>
    /// Replaces every chapter of inputPath in place. The file is remuxed into a sibling temp file,
    /// for clip.mp4 named clip.mp4.tmp.mp4. Only after a successful remux is the original deleted
    /// and the temp file moved onto its name. If ffmpeg fails, the original is untouched and the
    /// finally block removes the temp and metadata files.
    /// </summary>
    public async Task WriteChaptersAsync(string inputPath, IReadOnlyList<ChapterInfo> chapters, CancellationToken ct = default)
    {
        var metaFile = Path.Combine(Path.GetTempPath(), $"videoforge_chapters_{Environment.ProcessId}.txt");
        var tempOutput = inputPath + ".tmp" + Path.GetExtension(inputPath);

        try
        {
            long durationMs = (long)(await GetDurationAsync(inputPath, ct) * 1000);

            // Generate FFmetadata format
            var sb = new StringBuilder();
            sb.AppendLine(";FFMETADATA1");

            var sorted = chapters.OrderBy(c => c.Time).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                // After sorting, each chapter ends where the next one begins, and the last ends at
                // the file duration. For chapters at 0 s and 90 s in a 300.5 s file, the metadata
                // reads START=0 END=90000, then START=90000 END=300500.
                long startMs = (long)sorted[i].Time.TotalMilliseconds;
                long endMs = i + 1 < sorted.Count ? (long)sorted[i + 1].Time.TotalMilliseconds : durationMs;

                sb.AppendLine("[CHAPTER]");
                sb.AppendLine("TIMEBASE=1/1000");
                sb.AppendLine($"START={startMs}");
                sb.AppendLine($"END={endMs}");
                // FFmetadata takes '=', ';', '#', '\' and line breaks in a value only behind a backslash.
                sb.AppendLine($"title={Regex.Replace(sorted[i].Name, @"[=;#\\\r\n]", @"\$0")}");
            }

            await File.WriteAllTextAsync(metaFile, sb.ToString(), new UTF8Encoding(false), ct);

            // Remux with new chapters
            // Every stream and the file's own tags are kept; only the chapters come from the metadata file.
            var args = $"-i \"{inputPath}\" -i \"{metaFile}\" -map 0 -map_metadata 0 -map_chapters 1 -c copy -y \"{tempOutput}\"";
            var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, args, ct: ct);

            if (exitCode != 0)
                throw new InvalidOperationException($"Write chapters failed: {GetLastLines(stdErr, 3)}");

            // The original is deleted first because the two-argument File.Move throws when the
            // target already exists.
            File.Delete(inputPath);
            File.Move(tempOutput, inputPath);
        }
        finally
        {
            try { File.Delete(metaFile); } catch { }
            // After a successful move the temp file no longer exists, so this delete does nothing.
            // After a failure it removes the partial output.
            try { File.Delete(tempOutput); } catch { }
        }
    }

    /// <summary>
    /// Uses the same temp-file-and-replace sequence as WriteChaptersAsync. -map_chapters -1 drops
    /// every chapter, while -map 0 with -c copy keeps all streams.
    /// </summary>
    public async Task RemoveChaptersAsync(string inputPath, CancellationToken ct = default)
    {
        var tempOutput = inputPath + ".tmp" + Path.GetExtension(inputPath);

        try
        {
            var args = $"-i \"{inputPath}\" -map 0 -map_chapters -1 -c copy -y \"{tempOutput}\"";
            var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, args, ct: ct);

            if (exitCode != 0)
                throw new InvalidOperationException($"Remove chapters failed: {GetLastLines(stdErr, 3)}");

            File.Delete(inputPath);
            File.Move(tempOutput, inputPath);
        }
        finally
        {
            try { File.Delete(tempOutput); } catch { }
        }
    }

    /// <summary>
    /// Returns 0 when the duration cannot be read, and ReportTimeProgress then reports nothing.
    /// </summary>
    public Task<double> GetDurationAsync(string filePath, CancellationToken ct = default) =>
        GetFormatSecondsAsync(filePath, "duration", ct);

    /// <summary>A start time that can't be read (N/A) is 0, which leaves the keyframe search as it was.</summary>
    private Task<double> GetStartTimeAsync(string filePath, CancellationToken ct) =>
        GetFormatSecondsAsync(filePath, "start_time", ct);

    /// <summary>
    /// Reads one format-level field as a bare number. A nonzero exit, empty output, or a
    /// non-numeric value such as N/A all yield 0.
    /// </summary>
    private async Task<double> GetFormatSecondsAsync(string filePath, string entry, CancellationToken ct)
    {
        var args = $"-v error -show_entries format={entry} -of default=noprint_wrappers=1:nokey=1 \"{filePath}\"";
        var (exitCode, _, stdout) = await RunProcessAsync(_ffprobePath, args, ct: ct);
        return exitCode == 0 && double.TryParse(stdout.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    // ==================== Multi-Range Extract & Merge ====================

    public async Task<string> ExtractAndMergeAsync(
        string inputPath,
        IReadOnlyList<(double start, double end)> ranges,
        string outputPath,
        double totalDuration,
        bool addChapters,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Cuts each range at keyframes into numbered segments inside a per-process temp folder,
        // then concatenates them into outputPath, optionally with one chapter per segment.
        // Segments keep the input extension (segment_0000.mkv, segment_0001.mkv and so on), so the
        // zero-padded names follow range order. The folder and everything in it are removed at the
        // end, whether the merge succeeded or not.
        var tempDir = Path.Combine(Path.GetTempPath(), $"videoforge_extract_{Environment.ProcessId}");
        Directory.CreateDirectory(tempDir);
        var ext = Path.GetExtension(inputPath);

        try
        {
            // Extract each range to temp file
            var segmentPaths = new List<string>();
            for (int i = 0; i < ranges.Count; i++)
            {
                var (start, end) = ranges[i];
                progress?.Report($"Segment {i + 1}/{ranges.Count}: {Lang.Get("DetectingKeyframes")}");
                double kfStart = await FindKeyframeBeforeAsync(inputPath, start, ct);
                double kfEnd = await FindKeyframeAfterAsync(inputPath, end, totalDuration, ct);

                var segPath = Path.Combine(tempDir, $"segment_{i:D4}{ext}");
                progress?.Report($"Segment {i + 1}/{ranges.Count}: {Lang.Get("Extracting", SecondsToTime(kfStart), SecondsToTime(kfEnd))}");

                var ssArg = kfStart.ToString("F3", CultureInfo.InvariantCulture);
                var tArg = (kfEnd - kfStart).ToString("F3", CultureInfo.InvariantCulture);
                // Unlike ExtractAsync, no subtitle arguments are added here. Segments stay in the
                // input container, and any subtitle conversion happens at the merge.
                var args = $"-ss {ssArg} -i \"{inputPath}\" -t {tArg} -c copy -avoid_negative_ts 1 -y \"{segPath}\"";

                var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, args, ct: ct);
                if (exitCode != 0)
                    throw new InvalidOperationException($"Extract segment {i + 1} failed: {GetLastLines(stdErr, 3)}");

                segmentPaths.Add(segPath);
            }

            // Merge segments
            if (segmentPaths.Count == 1 && !addChapters && Path.GetExtension(segmentPaths[0]).Equals(Path.GetExtension(outputPath), StringComparison.OrdinalIgnoreCase))
            {
                // A single segment with no chapters and the output's extension is already the
                // final file, so it is copied over outputPath without another ffmpeg run.
                File.Copy(segmentPaths[0], outputPath, true);
                progress?.Report(Lang.Get("ExtractComplete"));
                return outputPath;
            }

            // Get durations of each segment
            var durations = new List<double>();
            // Segment durations are measured after cutting, because keyframe snapping makes them
            // differ from the requested ranges, and the chapter boundaries below are built from
            // them.
            for (int i = 0; i < segmentPaths.Count; i++)
            {
                var dur = await GetDurationAsync(segmentPaths[i], ct);
                durations.Add(dur);
            }

            // Write concat file
            var concatFile = Path.Combine(tempDir, "concat_list.txt");
            // Uses the same quoting and escaping as the list file in MergeAsync.
            var lines = segmentPaths.Select(p => $"file '{p.Replace("\\", "/").Replace("'", "'\\''")}'");
            await File.WriteAllLinesAsync(concatFile, lines, ct);

            // Subtitle handling is decided from the first segment alone.
            string subtitleArgs = await GetSubtitleArgsAsync(outputPath, segmentPaths[0], ct);

            // Build chapter metadata if needed
            if (addChapters && IsChapterSupportedFormat(ext))
            {
                var metaFile = Path.Combine(tempDir, "metadata.txt");
                var sb = new StringBuilder();
                sb.AppendLine(";FFMETADATA1");

                // Chapter boundaries add up the segment lengths in order. Segments of 12.5 s and
                // 30.25 s give "Chapter 01" from 0 to 12500 ms and "Chapter 02" from 12500 to
                // 42750 ms.
                double cumulativeSeconds = 0;
                for (int i = 0; i < durations.Count; i++)
                {
                    long startMs = (long)(cumulativeSeconds * 1000);
                    long endMs = (long)((cumulativeSeconds + durations[i]) * 1000);

                    sb.AppendLine("[CHAPTER]");
                    sb.AppendLine("TIMEBASE=1/1000");
                    sb.AppendLine($"START={startMs}");
                    sb.AppendLine($"END={endMs}");
                    sb.AppendLine($"title=Chapter {i + 1:D2}");

                    cumulativeSeconds += durations[i];
                }

                await File.WriteAllTextAsync(metaFile, sb.ToString(), new UTF8Encoding(false), ct);

                // Merge with chapters
                progress?.Report("Merging with chapters...");
                // The metadata file is the second input, and -map_metadata 1 takes the file-level
                // metadata from it instead of from the concatenated segments.
                var mergeArgs = $"-f concat -safe 0 -i \"{concatFile}\" -i \"{metaFile}\" -map_metadata 1 -c copy {subtitleArgs} -y \"{outputPath}\"";
                var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, mergeArgs, ct: ct);

                if (exitCode != 0)
                    throw new InvalidOperationException($"Merge failed: {GetLastLines(stdErr, 3)}");
            }
            else
            {
                // Merge without chapters
                progress?.Report("Merging...");
                var mergeArgs = $"-f concat -safe 0 -i \"{concatFile}\" -c copy {subtitleArgs} -y \"{outputPath}\"";
                var (exitCode, stdErr, _) = await RunProcessAsync(_ffmpegPath, mergeArgs, ct: ct);

                if (exitCode != 0)
                    throw new InvalidOperationException($"Merge failed: {GetLastLines(stdErr, 3)}");
            }

            progress?.Report(Lang.Get("ExtractComplete"));
            return outputPath;
        }
        finally
        {
            // Cleanup temp directory
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    /// <summary>
    /// The check is made against the input extension, which is also the segment extension, not
    /// against the output's.
    /// </summary>
    private static bool IsChapterSupportedFormat(string extension)
    {
        var ext = extension.ToLowerInvariant();
        return ext is Mp4Extension or ".mkv" or ".m4v" or RotationSafeExtension or ".webm";
    }

    /// <summary>
    /// Turns one ffmpeg stderr line into a percentage when it carries a time= field. For example,
    /// time=00:01:30.50 against a 360 s total is 90.5 s, reported as about 25.14 %. The value is
    /// capped at 100. A line without the field, a total of zero or less, or a null progress sink
    /// reports nothing.
    /// </summary>
    public static void ReportTimeProgress(string line, double totalSeconds, IProgress<double>? progress)
    {
        if (totalSeconds <= 0 || progress == null) return;

        var match = TimeProgressRegex().Match(line);

        if (match.Success)
        {
            int hours = int.Parse(match.Groups[1].Value);
            int mins = int.Parse(match.Groups[2].Value);
            int secs = int.Parse(match.Groups[3].Value);
            int cent = int.Parse(match.Groups[4].Value);
            double currentSeconds = hours * 3600 + mins * 60 + secs + cent / 100.0;
            double pct = Math.Min(100, (currentSeconds / totalSeconds) * 100);
            progress.Report(pct);
        }
    }

    /// <summary>
    /// Best-effort removal of a partly written output. A null path, a missing file and a failed
    /// delete are all ignored.
    /// </summary>
    public static void DeleteIncompleteFile(string? path)
    {
        if (path == null) return;
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Formats as hours, minutes, seconds and milliseconds, with at least two hour digits. 3723.5
    /// gives 01:02:03.500, and 90000 gives 25:00:00.000 because the hours come from TotalHours.
    /// </summary>
    public static string SecondsToTime(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
    }

    // Throws on malformed input instead of silently returning 0.
    public static double TimeToSeconds(string time)
    {
        // H:M:S, M:S or plain seconds are accepted, each part a double with no range check.
        // "01:02:03.5" gives 3723.5, and "1:75" gives 135. A comma is refused, not read as a
        // thousands separator ("00:00:05,500" would otherwise give 5500).
        var parts = time.Split(':');
        // A string with four or more parts, such as "1:2:3:4", falls through to the whole-string
        // parse, which fails and throws. An empty string fails the same way.
        if (parts.Length == 3)
        {
            if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double h) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double m) &&
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
                return h * 3600 + m * 60 + s;
        }
        else if (parts.Length == 2)
        {
            if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double m) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double s))
                return m * 60 + s;
        }
        else if (double.TryParse(time, NumberStyles.Float, CultureInfo.InvariantCulture, out double sec))
        {
            return sec;
        }

        throw new FormatException($"Invalid time format: \"{time}\" (expected HH:MM:SS.mmm)");
    }

    /// <summary>
    /// Applies the same split and parse rules as TimeToSeconds and returns false where that method
    /// would throw. Null, empty or whitespace-only text is rejected first.
    /// </summary>
    public static bool IsValidTimeFormat(string? time)
    {
        if (string.IsNullOrWhiteSpace(time)) return false;
        var parts = time.Split(':');
        if (parts.Length == 3)
            return double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _) &&
                   double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _) &&
                   double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        if (parts.Length == 2)
            return double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _) &&
                   double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        return double.TryParse(time, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Appends _suffix to the input's base name in the same folder, keeping the input extension
    /// unless overrideExt is given. clip.mkv with the suffix cut becomes clip_cut.mkv, or
    /// clip_cut_2.mkv if that file already exists.
    /// </summary>
    public static string GenerateOutputPath(string inputPath, string suffix, string? overrideExt = null)
    {
        var dir = Path.GetDirectoryName(inputPath) ?? "";
        var name = Path.GetFileNameWithoutExtension(inputPath);
        var ext = overrideExt ?? Path.GetExtension(inputPath);
        return FreeOutputPath(dir, $"{name}_{suffix}", ext);
    }

    /// <summary>
    /// Tries name+ext first, then name_2, name_3 and so on, and returns the first path that does
    /// not exist.
    /// </summary>
    public static string FreeOutputPath(string dir, string name, string ext)
    {
        var outputPath = Path.Combine(dir, $"{name}{ext}");

        // Avoid overwriting existing files
        int counter = 2;
        while (File.Exists(outputPath))
        {
            outputPath = Path.Combine(dir, $"{name}_{counter}{ext}");
            counter++;
        }
        return outputPath;
    }

    /// <summary>
    /// Keeps the last count non-empty stderr lines, joined with newlines and trimmed, for use in
    /// exception messages.
    /// </summary>
    private static string GetLastLines(string text, int count = 3)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var lastLines = lines.Length > count ? lines[^count..] : lines;
        return string.Join("\n", lastLines).Trim();
    }

    /// <summary>
    /// Starts a tool, collects its stdout and stderr as UTF-8, and waits for it to exit.
    /// Cancellation kills the whole process tree. The method still waits for the pipes and the
    /// exit, then throws OperationCanceledException instead of returning the killed process's exit
    /// code. Process.Start throws Win32Exception when the executable cannot be found, and
    /// IsAvailableAsync relies on that.
    /// </summary>
    private async Task<(int exitCode, string stdErr, string stdOut)> RunProcessAsync(
        string executable,
        string arguments,
        Action<string>? onStdErrLine = null,
        CancellationToken ct = default)
    {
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

        using var process = new Process { StartInfo = psi };
        process.Start();

        // Registered after Start, so there is always a process to kill. A kill that fails because
        // the process has already ended is ignored.
        using var reg = ct.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); } catch { }
        });

        Task<string> stdoutTask;
        Task<string> stderrTask;
        // With a line callback, stderr is read line by line on a separate task, so ffmpeg's
        // progress lines reach the callback as they arrive while also being collected. stdout is
        // always read to the end.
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
                    sb.AppendLine(line);
                    onStdErrLine(line);
                }
                return sb.ToString();
            });
        }
        else
        {
            stdoutTask = process.StandardOutput.ReadToEndAsync();
            stderrTask = process.StandardError.ReadToEndAsync();
        }

        // Both streams are drained before WaitForExitAsync, so a full pipe cannot stall the child
        // process while this method waits.
        await Task.WhenAll(stdoutTask, stderrTask);
        await process.WaitForExitAsync();
        ct.ThrowIfCancellationRequested();

        return (process.ExitCode, stderrTask.Result, stdoutTask.Result);
    }
}
