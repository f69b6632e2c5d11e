/*
 * Backs an encoding tab by holding static option tables for codecs, encoders, presets, audio and
 * output formats, along with the user's current selections. Setting an input path clears the old
 * media info and probes the file through the FFmpeg service on the main view model. From that
 * result it derives a recommended bitrate, a deinterlace flag and an output name. Encoder
 * detection tests every listed encoder at once and keeps those that pass, grouped by codec, and a
 * generation counter lets only the latest run write results. Running the command packs the
 * selections into EncodeSettings, streams progress and log lines back, and mirrors status onto the
 * main view model.
 */
using System.Text;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Models;
using VideoForge.Services;

namespace VideoForge.ViewModels;

public partial class EncodeViewModel : ObservableObject, IProcessingTab
{
    /// <summary>
    /// Each video codec id pairs with the lowercase names a probe may report for a source already
    /// in that codec.
    /// </summary>
    public static readonly (string Id, string Label, string[] SourceCodecs)[] Codecs =
    [
        ("h264", "H.264", ["h264"]),
        ("hevc", "H.265 / HEVC", ["hevc", "h265"])
    ];

    /// <summary>
    /// Candidate encoders per codec id, tried in this order during detection; the last column
    /// groups encoders by device so that detection reports each device once.
    /// </summary>
    public static readonly Dictionary<string, (string Encoder, string Label, string DeviceLabel, string DeviceGroup)[]> CodecEncoders = new()
    {
        ["h264"] =
        [
            ("h264_nvenc", "h264_nvenc", DeviceNvenc,     DeviceNvenc),
            ("h264_amf",   "h264_amf",   DeviceAmf,       DeviceAmf),
            ("h264_qsv",   "h264_qsv",   DeviceQsv,       DeviceQsv),
            ("libx264",    "libx264",    "CPU (libx264)", DeviceCpu),
        ],
        ["hevc"] =
        [
            ("hevc_nvenc", "hevc_nvenc", DeviceNvenc,     DeviceNvenc),
            ("hevc_amf",   "hevc_amf",   DeviceAmf,       DeviceAmf),
            ("hevc_qsv",   "hevc_qsv",   DeviceQsv,       DeviceQsv),
            ("libx265",    "libx265",    "CPU (libx265)", DeviceCpu),
        ]
    };

    /// <summary>
    /// These constants appear after their use in CodecEncoders, which is fine because const values
    /// are fixed at compile time rather than at field initialization.
    /// </summary>
    private const string DeviceNvenc = "NVENC (NVIDIA)";
    private const string DeviceAmf = "AMF (AMD)";
    private const string DeviceQsv = "QSV (Intel)";
    private const string DeviceCpu = "CPU";

    /// <summary>
    /// Preset keys are the encoder's own preset names, ordered from fastest to best quality; an
    /// empty LabelKey marks an entry with no localized label.
    /// </summary>
    public static readonly Dictionary<string, (string Key, string LabelKey)[]> EncoderPresets = new()
    {
        ["h264_nvenc"] = [("p1", "PresetFastest"), ("p2", ""), ("p3", ""), ("p4", "PresetStandard"), ("p5", ""), ("p6", ""), ("p7", "PresetBestQuality")],
        ["hevc_nvenc"] = [("p1", "PresetFastest"), ("p2", ""), ("p3", ""), ("p4", "PresetStandard"), ("p5", ""), ("p6", ""), ("p7", "PresetBestQuality")],
        ["h264_amf"]   = [("speed", "PresetFastest"), ("balanced", "PresetStandard"), ("quality", "PresetBestQuality")],
        ["hevc_amf"]   = [("speed", "PresetFastest"), ("balanced", "PresetStandard"), ("quality", "PresetBestQuality")],
        ["h264_qsv"]   = [("veryfast", "PresetFastest"), ("faster", ""), ("fast", ""), ("medium", "PresetStandard"), ("slow", ""), ("veryslow", "PresetBestQuality")],
        ["hevc_qsv"]   = [("veryfast", "PresetFastest"), ("faster", ""), ("fast", ""), ("medium", "PresetStandard"), ("slow", ""), ("veryslow", "PresetBestQuality")],
        ["libx264"]    = [("ultrafast", "PresetFastest"), ("veryfast", ""), ("fast", ""), ("medium", "PresetStandard"), ("slow", ""), ("veryslow", "PresetBestQuality")],
        ["libx265"]    = [("ultrafast", "PresetFastest"), ("veryfast", ""), ("fast", ""), ("medium", "PresetStandard"), ("slow", ""), ("veryslow", "PresetBestQuality")],
    };

    public static readonly string[] AudioBitrates = ["96", "128", "192", "256", "320"];
    public static readonly string[] SampleRates = ["44100", "48000", "96000"];
    public static readonly (string Key, string Label)[] BitDepths =
    [
        ("s16", "16bit"),
        ("s32", "32bit"),
        ("flt", "32bit float")
    ];

    /// <summary>
    /// Maps a codec name to the encoder used for re-encoding; every PCM variant collapses to
    /// pcm_s16le, and BuildAudioArgs then picks the real PCM format from the bit depth. Unknown
    /// names fall back to AAC.
    /// </summary>
    public static (string Encoder, string Label, bool IsLossless) GetAudioReencodeOption(string probeCodec)
    {
        return probeCodec.ToLowerInvariant() switch
        {
            "aac" => ("aac", "AAC", false),
            "mp3" => ("libmp3lame", "MP3", false),
            "opus" => ("libopus", "Opus", false),
            "vorbis" => ("libvorbis", "Vorbis", false),
            "flac" => ("flac", "FLAC", true),
            "pcm_s16le" or "pcm_s24le" or "pcm_s32le" or "pcm_f32le" or "pcm_f64le" => ("pcm_s16le", "PCM", true),
            _ => ("aac", "AAC", false),
        };
    }

    public static readonly (string Key, string Label)[] Resolutions =
    [
        ("original", "Original"),
        ("3840x2160", "3840x2160 (4K)"),
        ("2560x1440", "2560x1440 (1440p)"),
        ("1920x1080", "1920x1080 (1080p)"),
        ("1280x720", "1280x720 (720p)"),
        ("854x480",  "854x480 (480p)"),
    ];

    public static readonly (string Key, string Label)[] FrameRates =
    [
        ("original",  "Original"),
        ("60",        "60 fps"),
        ("59.94",     "59.94 fps (NTSC)"),
        ("50",        "50 fps (PAL)"),
        ("30",        "30 fps"),
        ("29.97",     "29.97 fps (NTSC)"),
        ("25",        "25 fps (PAL)"),
        ("24",        "24 fps"),
        ("23.976",    "23.976 fps (Film)"),
        ("15",        "15 fps"),
    ];

    /// <summary>
    /// Read once when the type initializes; it is the thread count used when no thread selection is
    /// made.
    /// </summary>
    public static readonly int MaxThreads = Environment.ProcessorCount;

    /// <summary>
    /// Indexes into the matching EncoderPresets array: NVENC 6 is p7, AMF 2 is quality, and QSV or
    /// CPU 4 is slow; an unknown or null encoder gives 0.
    /// </summary>
    public static int RecommendedPresetIndex(string? encoder) => encoder switch
    {
        "h264_nvenc" or "hevc_nvenc" => 6,
        "h264_amf" or "hevc_amf" => 2,
        "h264_qsv" or "hevc_qsv" => 4,
        "libx264" or "libx265" => 4,
        _ => 0,
    };

    /// 計算推薦 bitrate（kbps）。
    public static int RecommendedBitrateKbps(string? codecId, int width, int height)
    {
        // Heights bucket as 900 and up to 1080, 600 to 899 to 720, and anything lower to 480, so a
        // 2160-line source uses the 1080 figures; for example, height 1080 with hevc gives 5500,
        // and the same height with h264 gives 7000.
        var targetHeight = height >= 900 ? 1080 : height >= 600 ? 720 : 480;

        return codecId == "hevc"
            ? targetHeight switch
            {
                720 => 2500,
                1080 => 5500,
                _ => 1200,
            }
            : targetHeight switch
            {
                720 => 3500,
                1080 => 7000,
                _ => 1800,
            };
    }

    /// <summary>
    /// Supplies the shared FFmpeg service, status and progress display, and output propagation to
    /// other tabs.
    /// </summary>
    private readonly MainViewModel _main;


    /// <summary>
    /// Filled only by DetectEncodersAsync; a codec id is missing entirely when none of its encoders
    /// passed the test.
    /// </summary>
    public Dictionary<string, List<(string Encoder, string Label)>> AvailableEncoders { get; } = [];

    [ObservableProperty] private string? _inputFilePath;
    [ObservableProperty] private string? _outputFilePath;
    [ObservableProperty] private MediaInfo? _mediaInfo;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string? _statusText = "";
    [ObservableProperty] private int _bitrateKbps = 5000;
    [ObservableProperty] private bool _deinterlace;
    [ObservableProperty] private bool _isDeinterlaceAvailable = true;
    [ObservableProperty] private string? _recommendationText = "";

    /// <summary>
    /// Guards _logBuffer only; LogText itself is assigned outside the lock.
    /// </summary>
    private readonly object _logLock = new();
    private readonly StringBuilder _logBuffer = new();
    private DateTime _lastLogFlushUtc = DateTime.MinValue;
    private string? _logText = "";
    public string? LogText
    {
        get => _logText;
        private set => SetProperty(ref _logText, value);
    }

    /// <summary>
    /// The buffer may grow to twice this size before it is cut back to the last 64,000 characters,
    /// so the copy happens rarely rather than on every line.
    /// </summary>
    private const int MaxLogChars = 64_000;
    private const int LogFlushIntervalMs = 200;

    [ObservableProperty] private string? _selectedCodecId;
    [ObservableProperty] private string? _selectedEncoder;
    [ObservableProperty] private string? _selectedPreset;
    [ObservableProperty] private string? _selectedResolution;
    [ObservableProperty] private string? _selectedFrameRate;
    [ObservableProperty] private string? _selectedThreads;
    [ObservableProperty] private string? _selectedAudioCodec;
    [ObservableProperty] private string? _selectedAudioBitrate;
    [ObservableProperty] private string? _selectedSampleRate;
    [ObservableProperty] private string? _selectedBitDepth;

    /// <summary>
    /// Device groups in first-seen order, used to build DetectedEncodersText.
    /// </summary>
    private readonly List<string> _detectedDevices = [];
    /// <summary>
    /// Incremented on each detection call, so a slower earlier run can tell it was superseded.
    /// </summary>
    private int _detectionGeneration;
    /// <summary>
    /// Exists only while a run is in progress, so CancelCommand does nothing outside a run.
    /// </summary>
    private CancellationTokenSource? _cts;

    public EncodeViewModel(MainViewModel main)
    {
        _main = main;
    }

    partial void OnInputFilePathChanged(string? value)
    {
        _main.NotifyManualInputChange();
        // The previous file's info must not stand for this one while it loads or if it fails.
        MediaInfo = null;
        // The empty continuation observes any fault, so the exception from the discarded task does
        // not go unobserved.
        if (value is not null)
            _ = LoadMediaInfoAsync(value).ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task LoadMediaInfoAsync(string filePath)
    {
        try
        {
            StatusText = Lang.Get("LoadingMediaInfo");
            var info = await _main.FFmpeg.ProbeAsync(filePath);
            // A probe that ends after the input changed again is dropped.
            if (filePath != InputFilePath) return;
            MediaInfo = info;
            ApplyRecommendation();
            // ApplyRecommendation already rebuilds the name through OnBitrateKbpsChanged, but only
            // when the bitrate actually changes, so this call covers a new file whose recommended
            // bitrate equals the old one.
            UpdateOutputPath();
            await _main.FFmpeg.DetectScaleFiltersAsync(filePath);
            StatusText = Lang.Get("ReadyToEncode");
        }
        catch (Exception ex)
        {
            StatusText = Lang.Get("Error", ex.Message);
        }
    }

    /// 把目前選的 codec/解析度帶入 bitrate，並把文字提示顯示出來（不會被抹掉，
    /// 讓使用者看到「為什麼被調成這個數值」）。
    public void ApplyRecommendation()
    {
        if (MediaInfo is null) return;

        // With no codec selected, the recommendation assumes HEVC.
        var codecId = SelectedCodecId ?? "hevc";
        var rec = RecommendedBitrateKbps(codecId, MediaInfo.Width, MediaInfo.Height);
        // The source bitrate is in bits per second and caps the recommendation, so there is no
        // upscaling in bitrate; for example, a 1080p source at 4,000,000 bps with HEVC gives
        // min(5500, 4000) = 4000.
        if (MediaInfo.VideoBitrate > 0)
            rec = Math.Min(rec, (int)(MediaInfo.VideoBitrate / 1000));
        BitrateKbps = rec;
        // Re-enabled for every new file, and the checkbox is preset to whether the probe found
        // interlacing.
        IsDeinterlaceAvailable = true;
        Deinterlace = MediaInfo.IsInterlaced;

        var parts = new List<string>();
        var codecLabel = codecId == "hevc" ? "HEVC" : "H.264";
        parts.Add(Lang.Get("RecoCodec", codecLabel));
        parts.Add(Lang.Get("RecoBitrate", rec));

        if (MediaInfo.IsInterlaced)
            parts.Add(Lang.Get("RecoDeinterlace"));

        var srcLower = MediaInfo.VideoCodec.ToLowerInvariant();
        // The explanation is added only when the source is not already HEVC under either probe
        // name.
        if (codecId == "hevc" && srcLower != "hevc" && srcLower != "h265")
            parts.Add(Lang.Get("RecoHevcWhy"));

        RecommendationText = Lang.Get("RecoPrefix") + " " + string.Join(" / ", parts);
    }

    // The slider's ValueChanged runs before its binding writes BitrateKbps, so the name follows here.
    partial void OnBitrateKbpsChanged(int value) => UpdateOutputPath();

    /// 依目前 bitrate 重組 output 檔名並更新。
    public void UpdateOutputPath()
    {
        if (InputFilePath is null) return;
        // For example, a bitrate of 4000 adds the tag rebit4000k to the generated name.
        OutputFilePath = FFmpegService.GenerateOutputPath(InputFilePath, $"rebit{BitrateKbps}k");
    }

    public async Task<bool> DetectEncodersAsync()
    {
        var generation = ++_detectionGeneration;
        StatusText = Lang.Get("DetectingEncoders");
        var allTests = new List<(string Codec, string Encoder, string Label, string Group, Task<bool> Task)>();

        // Every test starts before any is awaited, so the probes run concurrently.
        foreach (var (codec, candidates) in CodecEncoders)
            foreach (var (encoder, label, deviceLabel, deviceGroup) in candidates)
                allTests.Add((codec, label, deviceLabel, deviceGroup, _main.FFmpeg.TestEncoderAsync(encoder)));

        await Task.WhenAll(allTests.Select(t => t.Task));

        // A newer call has started, so this one returns false without touching the lists, leaving
        // them to the latest run.
        if (generation != _detectionGeneration) return false;

        AvailableEncoders.Clear();
        _detectedDevices.Clear();

        foreach (var (codec, encoder, label, deviceGroup, task) in allTests)
        {
            // Reading Result does not block here, since WhenAll has already completed every task.
            if (!task.Result) continue;

            if (!AvailableEncoders.ContainsKey(codec))
                AvailableEncoders[codec] = [];
            AvailableEncoders[codec].Add((encoder, label));

            if (!_detectedDevices.Contains(deviceGroup))
                _detectedDevices.Add(deviceGroup);
        }

        IsEncoderDetectionDone = true;
        StatusText = DetectedEncodersText;
        return true;
    }

    public bool IsEncoderDetectionDone { get; private set; }

    public string DetectedEncodersText =>
        _detectedDevices.Count > 0
            ? Lang.Get("EncodersDetected", string.Join(", ", _detectedDevices))
            : Lang.Get("NoEncodersDetected");

    public string BuildAudioArgs()
    {
        // With no selection, the audio stream is copied without re-encoding.
        var codec = SelectedAudioCodec ?? "copy";

        if (codec == "copy")
            return "-c:a copy";

        // The lossless branch is chosen by the selected output codec (flac or PCM), so a lossy
        // encoder never gets a sample format and PCM always follows the bit depth.
        var isLossless = GetAudioReencodeOption(codec).IsLossless;

        var sampleRate = SelectedSampleRate ?? "48000";

        if (isLossless)
        {
            // For example, pcm_s16le with s32 gives "-c:a pcm_s32le -sample_fmt s32 -ar 48000";
            // flac keeps its name and receives the same sample format.
            var bitDepth = SelectedBitDepth ?? "s16";
            var actualCodec = codec;
            if (codec == "pcm_s16le")
            {
                actualCodec = bitDepth switch
                {
                    "s16" => "pcm_s16le",
                    "s32" => "pcm_s32le",
                    "flt" => "pcm_f32le",
                    _ => "pcm_s16le",
                };
            }
            return $"-c:a {actualCodec} -sample_fmt {bitDepth} -ar {sampleRate}";
        }

        // For example, libopus with no bitrate selected gives "-c:a libopus -b:a 128k -ar 48000".
        var abr = SelectedAudioBitrate ?? "128";
        return $"-c:a {codec} -b:a {abr}k -ar {sampleRate}";
    }

    [RelayCommand]
    private async Task ExecuteCommandAsync()
    {
        // A fresh source is created per run and disposed in finally, so a later cancel cannot
        // reach a finished run.
        _cts = new CancellationTokenSource();
        try
        {
            await ExecuteAsync(_cts.Token);
            // This runs only when ExecuteAsync returns without throwing, which includes its early
            // return when no input or output is set.
            _main.PropagateOutput(OutputFilePath, this);
        }
        catch { }
        finally
        {
            _cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void CancelCommand()
    {
        // Cancelling the token makes ExecuteAsync delete the partial output and rethrow, and the
        // empty catch above then skips PropagateOutput.
        _cts?.Cancel();
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        if (InputFilePath is null || OutputFilePath is null) return;

        // If probing has not completed yet, it runs once more here. The encode is skipped if there
        // is still no MediaInfo; the probe has shown its error, and throwing keeps
        // ExecuteCommandAsync from handing on an output that was never written.
        if (MediaInfo is null)
            await LoadMediaInfoAsync(InputFilePath);
        if (MediaInfo is null) throw new InvalidOperationException(StatusText);

        // UseHwAccel below is true for every encoder except the two CPU ones.
        var encoder = SelectedEncoder ?? "libx264";
        var settings = new EncodeSettings(
            BitrateKbps, encoder, SelectedPreset,
            SelectedResolution, SelectedFrameRate,
            SelectedThreads ?? MaxThreads.ToString(),
            UseHwAccel: encoder is not ("libx264" or "libx265"),
            BuildAudioArgs(),
            SourceVideoCodec: MediaInfo.VideoCodec,
            Deinterlace: Deinterlace);

        IsProcessing = true;
        // The log, its flush clock and the status are reset before the run, so the first line of
        // the new run flushes at once.
        lock (_logLock) { _logBuffer.Clear(); }
        LogText = "";
        _lastLogFlushUtc = DateTime.MinValue;
        StatusText = Lang.Get("Encoding");
        _main.StatusText = StatusText;

        try
        {
            // Taken now: a new input during the run clears MediaInfo.
            var duration = MediaInfo.Duration;
            // A Progress created here posts its callbacks to the context captured at construction.
            // For example, with a 10-minute duration and pct 25, the status shows 00:02:30 of
            // 00:10:00.
            var progress = new Progress<double>(pct =>
            {
                _main.ProgressValue = pct;
                StatusText = Lang.Get("EncodingProgress", pct,
                    TimeSpan.FromSeconds(duration.TotalSeconds * pct / 100.0).ToString(@"hh\:mm\:ss"),
                    duration.ToString(@"hh\:mm\:ss"));
                _main.StatusText = StatusText;
            });

            await _main.FFmpeg.EncodeAsync(
                InputFilePath, OutputFilePath, settings,
                duration.TotalSeconds, progress,
                AppendLog, ct);

            // This final flush shows any lines held back by the 200 ms throttle.
            FlushLog();
            StatusText = Lang.Get("EncodeComplete");
            _main.StatusText = StatusText;
        }
        catch (OperationCanceledException)
        {
            StatusText = Lang.Get("Cancelled");
            _main.StatusText = StatusText;
            // On cancel, the partial output file is removed, and the status is set before the
            // exception travels on.
            FFmpegService.DeleteIncompleteFile(OutputFilePath);
            throw;
        }
        catch (Exception ex)
        {
            FlushLog();
            StatusText = Lang.Get("Error", ex.Message);
            _main.StatusText = StatusText;
            throw;
        }
        finally
        {
            IsProcessing = false;
            // Resetting progress in finally clears the bar whether the run succeeded, failed or
            // was cancelled.
            _main.ProgressValue = 0;
        }
    }

    public void AppendLog(string text)
    {
        bool shouldFlush;
        lock (_logLock)
        {
            _logBuffer.Append(text).Append(Environment.NewLine);
            if (_logBuffer.Length > MaxLogChars * 2)
            {
                var trimmed = _logBuffer.ToString();
                _logBuffer.Clear();
                // This keeps the newest MaxLogChars characters, counted from the end of the
                // current contents.
                _logBuffer.Append(trimmed, trimmed.Length - MaxLogChars, MaxLogChars);
            }

            // Stderr ticks come in as fast as the encoder prints, often many per second.
            // Every Append eats a full WPF layout pass over the (up to 64KB) TextBox, so
            // throttle that down to a readable cadence and do one final flush at the end.
            var now = DateTime.UtcNow;
            shouldFlush = (now - _lastLogFlushUtc).TotalMilliseconds >= LogFlushIntervalMs;
            if (shouldFlush) _lastLogFlushUtc = now;
        }

        // A line that misses the window stays buffered until a later append passes the interval or
        // ExecuteAsync flushes at the end.
        if (!shouldFlush) return;
        FlushLog();
    }

    private void FlushLog()
    {
        string text;
        // The snapshot is taken under the lock so a concurrent append cannot change the text
        // mid-copy; raising the property change happens outside the lock.
        lock (_logLock) { text = _logBuffer.ToString(); }

        LogText = text;
    }
}
