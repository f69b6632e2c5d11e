/*
 * Backs the volume tab. It measures an input's loudness, then writes a copy adjusted either to a
 * true-peak target or to a LUFS target. Changing the input clears the probe, both analyses and the
 * output path, then starts a background probe. Execute reuses any probe and "before" analysis
 * already held for the current input, and only runs them when they are missing. The processed
 * file's own analysis is shown as the "after" result. AnalyzeAsync and ExecuteCommandAsync share
 * one _cts and both refuse to start while IsProcessing is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Models;
using VideoForge.Services;

namespace VideoForge.ViewModels;

public partial class VolumeViewModel : ObservableObject, IProcessingTab
{
    // Slider ranges of the two targets.
    public const double TruePeakMinimum = -10, TruePeakMaximum = 0;
    /// <summary>
    /// -14 LUFS and -1.0 dBTP, the starting targets below, lie inside these ranges.
    /// </summary>
    public const double LufsMinimum = -30, LufsMaximum = -5;

    private readonly MainViewModel _main;
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string? _inputFilePath;
    [ObservableProperty] private string? _outputFilePath;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private MediaInfo? _mediaInfo;
    [ObservableProperty] private AudioAnalysis? _beforeAnalysis;
    [ObservableProperty] private AudioAnalysis? _afterAnalysis;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTruePeakMode), nameof(IsLufsMode))]
    private ProcessingMode _mode = ProcessingMode.TruePeakTarget;
    [ObservableProperty] private double _truePeakTarget = -1.0;
    [ObservableProperty] private double _lufsTarget = -14;

    public VolumeViewModel(MainViewModel main)
    {
        _main = main;
    }

    // The two radio buttons: checking one sets the mode, and the other's unchecking is ignored.
    public bool IsTruePeakMode
    {
        get => Mode == ProcessingMode.TruePeakTarget;
        // Setting false is ignored, so the unchecking that WPF sends to the other button can never
        // flip Mode back.
        set { if (value) Mode = ProcessingMode.TruePeakTarget; }
    }

    public bool IsLufsMode
    {
        get => Mode == ProcessingMode.LufsTarget;
        set { if (value) Mode = ProcessingMode.LufsTarget; }
    }

    partial void OnInputFilePathChanged(string? value)
    {
        _main.NotifyManualInputChange();
        MediaInfo = null;
        // Clearing the analyses here keeps any stored BeforeAnalysis tied to the current input,
        // which Execute relies on when it skips analysis.
        BeforeAnalysis = null;
        AfterAnalysis = null;
        OutputFilePath = string.IsNullOrEmpty(value) ? null : FFmpegService.GenerateOutputPath(value, "volume");
        if (!string.IsNullOrEmpty(value)) _ = ProbeInputAsync(value);
    }

    private async Task ProbeInputAsync(string path)
    {
        try
        {
            var info = await _main.FFmpeg.ProbeAsync(path);
            // A probe that ends after the input changed again is dropped.
            if (path == InputFilePath) MediaInfo = info;
        }
        catch
        {
            // Left null: Execute probes again and shows the error then.
        }
    }

    /// <summary>
    /// One assignment chain writes the same text to the tab and to the main status bar.
    /// </summary>
    private void SetStatus(string text) => _main.StatusText = StatusText = text;

    [RelayCommand]
    private async Task AnalyzeAsync()
    {
        // The IsProcessing guard stops an analysis from replacing _cts while Execute is using it.
        if (IsProcessing || string.IsNullOrEmpty(InputFilePath)) return;
        _cts = new CancellationTokenSource();
        IsProcessing = true;
        try
        {
            // The service reports Analyzing and AnalyzeComplete itself.
            BeforeAnalysis = await _main.FFmpeg.AnalyzeAsync(InputFilePath, new Progress<string>(SetStatus), _cts.Token);
        }
        catch (OperationCanceledException)
        {
            SetStatus(Lang.Get("Cancelled"));
        }
        catch (Exception ex)
        {
            SetStatus(Lang.Get("Error", ex.Message));
        }
        finally
        {
            IsProcessing = false;
            // _cts was set just before the try, so it is not null here.
            _cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private async Task ExecuteCommandAsync()
    {
        if (IsProcessing || string.IsNullOrEmpty(InputFilePath) || string.IsNullOrEmpty(OutputFilePath)) return;
        // Captured so that every step of this run works on the same file, even if InputFilePath
        // changes during the awaits.
        var input = InputFilePath;
        _cts = new CancellationTokenSource();
        IsProcessing = true;
        try
        {
            var info = MediaInfo ?? await _main.FFmpeg.ProbeAsync(input, _cts.Token);
            // The audio codec given is the one the volume step will write, not the source's codec.
            // Both the local output and the property get the resolved path.
            var output = OutputFilePath = _main.ResolveRotationOutput(OutputFilePath, info,
                FFmpegService.ResolveVolumeAudioCodec(info.AudioCodec), keepsSubtitles: false);

            var before = BeforeAnalysis;
            if (before == null)
            {
                // Status set here rather than through a Progress<string>, whose late post would
                // overwrite VolumeProcessing.
                SetStatus(Lang.Get("Analyzing"));
                // No progress is passed, so only the Analyzing text set just above is shown during
                // this step.
                BeforeAnalysis = before = await _main.FFmpeg.AnalyzeAsync(input, ct: _cts.Token);
            }

            SetStatus(Lang.Get("VolumeProcessing"));
            var progress = new Progress<double>(p => { _main.ProgressValue = p; });
            // In LUFS mode the true peak target is the ceiling; in true-peak mode the LUFS target is unused.
            var (written, after) = await _main.FFmpeg.ProcessVolumeAsync(input, output, Mode, LufsTarget, TruePeakTarget,
                info, before, progress, _cts.Token);
            AfterAnalysis = after;
            SetStatus(Lang.Get("VolumeComplete"));
            // The path returned by the service is what gets propagated, not the local output.
            _main.PropagateOutput(written, this);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run leaves a partial file, so it is deleted here.
            FFmpegService.DeleteIncompleteFile(OutputFilePath);
            SetStatus(Lang.Get("Cancelled"));
        }
        catch (Exception ex)
        {
            SetStatus(Lang.Get("Error", ex.Message));
        }
        finally
        {
            IsProcessing = false;
            // Cleared on every exit, as the Mux tab does.
            _main.ProgressValue = 0;
            _cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void CancelCommand()
    {
        _cts?.Cancel();
    }
}
