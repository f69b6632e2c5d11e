/*
 * Runs one re-encode of a video file through the main view model's FFmpeg service and keeps the
 * form state that drives it. Setting InputFilePath starts a probe, and the probe result feeds
 * ApplyRecommendation, which picks a bitrate and deinterlace setting, and UpdateOutputPath, which
 * names the output after that bitrate. ExecuteAsync turns the selected options into
 * EncodeSettings, with audio arguments from BuildAudioArgs. It reports progress and status to both
 * this view model and the main one. FFmpeg output lines go into a lock-guarded, size-capped log
 * buffer that AppendLog copies to LogText at most every 200 ms. DetectEncodersAsync fills
 * AvailableEncoders separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Models;
using VideoForge.Services;
using VideoForge.Views;

namespace VideoForge.ViewModels;

public partial class EncodeViewModel : ObservableObject
{
    /// <summary>
    /// Shared main view model; it supplies the FFmpeg service and receives status text, progress
    /// and the finished output path.
    /// </summary>
    private readonly MainViewModel _main;

    /// <summary>
    /// Filled by DetectEncodersAsync, keyed by codec id; each entry holds the candidate's display
    /// string and vendor label, appended in CodecEncoders order.
    /// </summary>
    public Dictionary<string, List<(string Name, string DisplayName)>> AvailableEncoders { get; } = new();

    [ObservableProperty] private string? _inputFilePath;
    [ObservableProperty] private string? _outputFilePath;
    [ObservableProperty] private MediaInfo? _mediaInfo;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string _statusText = "";
    /// <summary>
    /// Overwritten by ApplyRecommendation whenever a probe succeeds; it also becomes part of the
    /// output file name.
    /// </summary>
    [ObservableProperty] private int _bitrateKbps = 5000;
    [ObservableProperty] private bool _deinterlace;
    [ObservableProperty] private bool _isDeinterlaceAvailable = true;
    [ObservableProperty] private string _recommendationText = "";

    /// <summary>
    /// Once the buffer exceeds twice this (128000 chars), AppendLog cuts it back to its last 64000
    /// chars.
    /// </summary>
    private const int MaxLogChars = 64000;
    /// <summary>
    /// Guards _logBuffer and _lastLogFlushUtc, which AppendLog can reach from whatever thread
    /// delivers FFmpeg output.
    /// </summary>
    private readonly object _logLock = new();
    private readonly StringBuilder _logBuffer = new();
    private DateTime _lastLogFlushUtc = DateTime.MinValue;

    /// <summary>
    /// Set only by FlushLog and by the reset at the start of ExecuteAsync, so the UI sees throttled
    /// snapshots of the buffer.
    /// </summary>
    public string LogText { get => _logText; private set => SetProperty(ref _logText, value); }
    private string _logText = "";

    // Codec options
    public static readonly (string Value, string DisplayName, string[] ProbeNames)[] Codecs =
    [
        ("h264", "H.264", ["h264"]),
        ("hevc", "H.265 / HEVC", ["hevc", "h265"]),
    ];

    // Encoder candidates per codec
    public static readonly Dictionary<string, (string Name, string Display, string Vendor)[]> CodecEncoders = new()
    {
        ["h264"] =
        [
            ("h264_nvenc", "h264_nvenc", "NVENC (NVIDIA)"),
            ("h264_amf", "h264_amf", "AMF (AMD)"),
            ("h264_qsv", "h264_qsv", "QSV (Intel)"),
            ("libx264", "libx264", "CPU (libx264)"),
        ],
        ["hevc"] =
        [
            ("hevc_nvenc", "hevc_nvenc", "NVENC (NVIDIA)"),
            ("hevc_amf", "hevc_amf", "AMF (AMD)"),
            ("hevc_qsv", "hevc_qsv", "QSV (Intel)"),
            ("libx265", "libx265", "CPU (libx265)"),
        ],
    };

    // Per-encoder presets (value, translation key of the display name; empty when unlabelled)
    public static readonly Dictionary<string, (string Value, string DisplayKey)[]> EncoderPresets = new()
    {
        ["h264_nvenc"] = [("p1", "PresetFastest"), ("p2", ""), ("p3", ""), ("p4", "PresetStandard"), ("p5", ""), ("p6", ""), ("p7", "PresetBestQuality")],
        ["hevc_nvenc"] = [("p1", "PresetFastest"), ("p2", ""), ("p3", ""), ("p4", "PresetStandard"), ("p5", ""), ("p6", ""), ("p7", "PresetBestQuality")],
        ["h264_amf"] = [("speed", "PresetFastest"), ("balanced", "PresetStandard"), ("quality", "PresetBestQuality")],
        ["hevc_amf"] = [("speed", "PresetFastest"), ("balanced", "PresetStandard"), ("quality", "PresetBestQuality")],
        ["h264_qsv"] = [("veryfast", "PresetFastest"), ("faster", ""), ("fast", ""), ("medium", "PresetStandard"), ("slow", ""), ("veryslow", "PresetBestQuality")],
        ["hevc_qsv"] = [("veryfast", "PresetFastest"), ("faster", ""), ("fast", ""), ("medium", "PresetStandard"), ("slow", ""), ("veryslow", "PresetBestQuality")],
        ["libx264"] = [("ultrafast", "PresetFastest"), ("veryfast", ""), ("fast", ""), ("medium", "PresetStandard"), ("slow", ""), ("veryslow", "PresetBestQuality")],
        ["libx265"] = [("ultrafast", "PresetFastest"), ("veryfast", ""), ("fast", ""), ("medium", "PresetStandard"), ("slow", ""), ("veryslow", "PresetBestQuality")],
    };

    // Audio settings
    public static readonly string[] AudioBitrates = ["96", "128", "192", "256", "320"];
    public static readonly string[] SampleRates = ["44100", "48000", "96000"];
    public static readonly (string Value, string Display)[] BitDepths =
    [
        ("s16", "16bit"),
        ("s32", "32bit"),
        ("flt", "32bit float"),
    ];

    /// <summary>
    /// Maps a probed audio codec name to a re-encoder. Every PCM variant collapses to pcm_s16le, so
    /// "pcm_s24le" yields ("pcm_s16le", "PCM", true). Any unknown name falls back to lossy AAC.
    /// </summary>
    public static (string Encoder, string DisplayMode, bool IsLossless) GetAudioReencodeOption(string probeCodec) =>
        probeCodec.ToLowerInvariant() switch
        {
            "aac" => ("aac", "AAC", false),
            "mp3" => ("libmp3lame", "MP3", false),
            "opus" => ("libopus", "Opus", false),
            "vorbis" => ("libvorbis", "Vorbis", false),
            "flac" => ("flac", "FLAC", true),
            "pcm_s16le" or "pcm_s24le" or "pcm_s32le" or "pcm_f32le" or "pcm_f64le" => ("pcm_s16le", "PCM", true),
            _ => ("aac", "AAC", false),
        };

    /// <summary>
    /// Index into the encoder's EncoderPresets array: p7 for NVENC, "quality" for AMF, and "slow"
    /// for QSV and the CPU encoders. Unknown encoders get 0.
    /// </summary>
    public static int RecommendedPresetIndex(string encoder) => encoder switch
    {
        "h264_nvenc" or "hevc_nvenc" => 6,
        "h264_amf" or "hevc_amf" => 2,
        "h264_qsv" or "hevc_qsv" => 4,
        "libx264" or "libx265" => 4,
        _ => 0,
    };

    /// <summary>
    /// "original" is the sentinel for keeping the source size; the other values are WIDTHxHEIGHT
    /// strings.
    /// </summary>
    public static readonly (string Value, string Display)[] Resolutions =
    [
        ("original", "Original"),
        ("3840x2160", "3840x2160 (4K)"),
        ("2560x1440", "2560x1440 (1440p)"),
        ("1920x1080", "1920x1080 (1080p)"),
        ("1280x720", "1280x720 (720p)"),
        ("854x480", "854x480 (480p)"),
    ];

    public static readonly (string Value, string Display)[] FrameRates =
    [
        ("original", "Original"),
        ("60", "60 fps"),
        ("59.94", "59.94 fps (NTSC)"),
        ("50", "50 fps (PAL)"),
        ("30", "30 fps"),
        ("29.97", "29.97 fps (NTSC)"),
        ("25", "25 fps (PAL)"),
        ("24", "24 fps"),
        ("23.976", "23.976 fps (Film)"),
        ("15", "15 fps"),
    ];

    /// <summary>
    /// Used as the thread count when no thread option is selected.
    /// </summary>
    public static readonly int MaxThreads = Environment.ProcessorCount;

    /// <summary>
    /// A null selection means ExecuteAsync or BuildAudioArgs uses a default in its place.
    /// </summary>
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
    /// Exists only while ExecuteCommandAsync runs, so CancelCommand does nothing between runs.
    /// </summary>
    private CancellationTokenSource? _cts;

    public EncodeViewModel(MainViewModel main)
    {
        _main = main;
    }

    partial void OnInputFilePathChanged(string? value)
    {
        // Clearing MediaInfo below makes ExecuteAsync probe again if it runs before this load
        // finishes.
        _main.NotifyManualInputChange();
        // The previous file's info must not stand for this one while it loads or if it fails.
        MediaInfo = null;
        // LoadMediaInfoAsync catches its own exceptions; the fault-only continuation is there so
        // that no fault goes unobserved.
        if (value != null)
            _ = LoadMediaInfoAsync(value).ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// The order matters: the bitrate is recommended first, so the output name built next carries
    /// that bitrate, and the status reads ready only after scale-filter detection.
    /// </summary>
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
            UpdateOutputPath();
            await _main.FFmpeg.DetectScaleFiltersAsync(filePath);
            StatusText = Lang.Get("ReadyToEncode");
        }
        catch (Exception ex)
        {
            StatusText = Lang.Get("Error", ex.Message);
        }
    }

    /// <summary>
    /// Only the height picks the bucket: 1080 tall gives 5500 kbps for "hevc" or 7000 otherwise,
    /// 720 gives 2500 or 3500, and 576 falls to the 480 bucket, giving 1200 or 1800.
    /// </summary>
    public static int RecommendedBitrateKbps(string codecId, int width, int height)
    {
        var bucket = height >= 900 ? 1080 : (height >= 600 ? 720 : 480);
        return codecId == "hevc"
            ? bucket switch { 720 => 2500, 1080 => 5500, _ => 1200 }
            : bucket switch { 720 => 3500, 1080 => 7000, _ => 1800 };
    }

    public void ApplyRecommendation()
    {
        if (MediaInfo == null) return;
        // With no codec selected, the recommendation assumes HEVC.
        var codecId = SelectedCodecId ?? "hevc";
        var bitrate = RecommendedBitrateKbps(codecId, MediaInfo.Width, MediaInfo.Height);
        // Caps the recommendation at the source's own rate, dividing VideoBitrate by 1000. A 1080p
        // HEVC source at 4,000,000 drops 5500 to 4000 kbps.
        if (MediaInfo.VideoBitrate > 0)
            bitrate = Math.Min(bitrate, (int)(MediaInfo.VideoBitrate / 1000));
        BitrateKbps = bitrate;

        IsDeinterlaceAvailable = true;
        Deinterlace = MediaInfo.IsInterlaced;

        var reasons = new List<string>();
        var codecLabel = codecId == "hevc" ? "HEVC" : "H.264";
        reasons.Add(Lang.Get("RecoCodec", codecLabel));
        reasons.Add(Lang.Get("RecoBitrate", bitrate));
        if (MediaInfo.IsInterlaced) reasons.Add(Lang.Get("RecoDeinterlace"));
        var srcCodecLower = MediaInfo.VideoCodec.ToLowerInvariant();
        if (codecId == "hevc" && srcCodecLower != "hevc" && srcCodecLower != "h265")
            reasons.Add(Lang.Get("RecoHevcWhy"));
        // Reasons are joined with " / " after the prefix. The HEVC reason appears only when the
        // source is not already HEVC.
        RecommendationText = Lang.Get("RecoPrefix") + " " + string.Join(" / ", reasons);
    }

    public void UpdateOutputPath()
    {
        if (InputFilePath != null)
        {
            // The suffix embeds the bitrate, such as "rebit5500k", so this must be called again
            // after BitrateKbps changes.
            OutputFilePath = FFmpegService.GenerateOutputPath(InputFilePath, $"rebit{BitrateKbps}k");
        }
    }

    public async Task DetectEncodersAsync()
    {
        StatusText = Lang.Get("DetectingEncoders");

        // All encoder tests start here at once, and WhenAll then waits for all of them; if any
        // test faults, WhenAll throws before any entry is added.
        var allTests = new List<(string CodecGroup, string Display, string Vendor, Task<bool> Test)>();
        foreach (var (codecGroup, encoders) in CodecEncoders)
            foreach (var (name, display, vendor) in encoders)
                allTests.Add((codecGroup, display, vendor, _main.FFmpeg.TestEncoderAsync(name)));

        await Task.WhenAll(allTests.Select(t => t.Test));

        var count = 0;
        foreach (var (codecGroup, display, vendor, test) in allTests)
        {
            // Result does not block here because every task has already completed.
            if (test.Result)
            {
                if (!AvailableEncoders.ContainsKey(codecGroup))
                    AvailableEncoders[codecGroup] = new();
                AvailableEncoders[codecGroup].Add((display, vendor));
                count++;
            }
        }

        StatusText = Lang.Get("EncodersDetected", count);
    }

    public string BuildAudioArgs()
    {
        // A null selection means stream copy, and no rate or format flags are added.
        var codec = SelectedAudioCodec ?? "copy";
        if (codec == "copy")
            return "-c:a copy";

        // Lossless is decided by the selected codec (flac or PCM), so it also decides whether a
        // bitrate or a sample format is emitted.
        var isLossless = GetAudioReencodeOption(codec).IsLossless;
        var sampleRate = SelectedSampleRate ?? "48000";

        if (isLossless)
        {
            var bitDepth = SelectedBitDepth ?? "s16";
            // The PCM codec follows the chosen bit depth: "s32" gives "-c:a pcm_s32le -sample_fmt
            // s32 -ar 48000". FLAC keeps its name and only takes -sample_fmt.
            var actualCodec = codec == "pcm_s16le"
                ? bitDepth switch { "s16" => "pcm_s16le", "s32" => "pcm_s32le", "flt" => "pcm_f32le", _ => "pcm_s16le" }
                : codec;
            return $"-c:a {actualCodec} -sample_fmt {bitDepth} -ar {sampleRate}";
        }
        else
        {
            var audioBitrate = SelectedAudioBitrate ?? "128";
            // With no selections this is "-c:a aac -b:a 128k -ar 48000" when the codec is aac.
            return $"-c:a {codec} -b:a {audioBitrate}k -ar {sampleRate}";
        }
    }

    [RelayCommand]
    private async Task ExecuteCommandAsync()
    {
        // A fresh token source for each run; the finally disposes it and clears the field.
        _cts = new CancellationTokenSource();
        // Output is propagated only when the encode finishes. Failures, cancellation and a probe
        // that fails again already set StatusText and throw in ExecuteAsync, so they are
        // swallowed here.
        try
        {
            await ExecuteAsync(_cts.Token);
            _main.PropagateOutput(OutputFilePath, this);
        }
        catch { }
        finally { _cts.Dispose(); _cts = null; }
    }

    [RelayCommand]
    private void CancelCommand()
    {
        _cts?.Cancel();
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        // Without both paths the run returns quietly, and ExecuteCommandAsync still propagates the
        // output.
        if (InputFilePath == null || OutputFilePath == null) return;

        if (MediaInfo == null)
            await LoadMediaInfoAsync(InputFilePath);
        // If the retry probe also fails, the status text it left becomes the exception message.
        if (MediaInfo == null) throw new InvalidOperationException(StatusText);

        var encoder = SelectedEncoder ?? "libx264";
        // Any encoder other than the two CPU encoders is treated as hardware-accelerated.
        var isHw = encoder != "libx264" && encoder != "libx265";

        var settings = new EncodeSettings(
            BitrateKbps: BitrateKbps,
            Encoder: encoder,
            Preset: SelectedPreset,
            Resolution: SelectedResolution,
            FrameRate: SelectedFrameRate,
            Threads: SelectedThreads ?? MaxThreads.ToString(),
            UseHwAccel: isHw,
            AudioArgs: BuildAudioArgs(),
            SourceVideoCodec: MediaInfo.VideoCodec,
            Deinterlace: Deinterlace
        );

        IsProcessing = true;
        // The log reset comes before the run; MinValue makes the first AppendLog flush at once.
        lock (_logLock) _logBuffer.Clear();
        LogText = "";
        _lastLogFlushUtc = DateTime.MinValue;
        StatusText = Lang.Get("Encoding");
        _main.StatusText = StatusText;

        try
        {
            // Taken now: a new input during the run clears MediaInfo.
            var duration = MediaInfo.Duration;
            // Progress<T> posts to the context it was created on; p is a percentage. With a
            // 10-minute duration and p of 25, the elapsed text is 00:02:30.
            var progress = new Progress<double>(p =>
            {
                _main.ProgressValue = p;
                StatusText = Lang.Get("EncodingProgress", p,
                    TimeSpan.FromSeconds(duration.TotalSeconds * p / 100).ToString(@"hh\:mm\:ss"),
                    duration.ToString(@"hh\:mm\:ss"));
                _main.StatusText = StatusText;
            });

            await _main.FFmpeg.EncodeAsync(InputFilePath, OutputFilePath, settings,
                duration.TotalSeconds, progress, line => AppendLog(line), ct);

            // The final flush shows lines that the 200 ms throttle held back.
            FlushLog();
            StatusText = Lang.Get("EncodeComplete");
            _main.StatusText = StatusText;
        }
        catch (OperationCanceledException)
        {
            StatusText = Lang.Get("Cancelled");
            _main.StatusText = StatusText;
            // On cancel the partial output is deleted and the log is left unflushed. The rethrow
            // keeps ExecuteCommandAsync from propagating the output.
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
            // Progress is reset on every exit path, including errors and cancellation.
            _main.ProgressValue = 0;
        }
    }

    public void AppendLog(string text)
    {
        bool flush;
        lock (_logLock)
        {
            _logBuffer.Append(text).Append(Environment.NewLine);
            // Trimming keeps only the newest MaxLogChars characters, so the oldest lines go first.
            if (_logBuffer.Length > MaxLogChars * 2)
            {
                var s = _logBuffer.ToString();
                _logBuffer.Clear();
                _logBuffer.Append(s, s.Length - MaxLogChars, MaxLogChars);
            }
            var now = DateTime.UtcNow;
            // At most one flush per 200 ms; lines that arrive in between wait for a later call or
            // for ExecuteAsync's final flush.
            flush = (now - _lastLogFlushUtc).TotalMilliseconds >= 200;
            if (flush) _lastLogFlushUtc = now;
        }
        // Flushing happens after the lock is released, so LogText change notifications never run
        // while it is held.
        if (flush) FlushLog();
    }

    private void FlushLog()
    {
        string s;
        // The snapshot is taken under the lock, but LogText is assigned outside it.
        lock (_logLock) s = _logBuffer.ToString();
        LogText = s;
    }
}
