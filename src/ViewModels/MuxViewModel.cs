/*
 * Backs the mux tab, which joins one video file and one separate audio file into a chosen
 * container. The output path follows the video path and the selected format, and is rebuilt
 * whenever either changes. Execute first probes both inputs under the run's cancellation token.
 * The results decide, through MainViewModel, whether rotation forces another container. It then
 * runs MuxAsync with numeric progress in MainViewModel's progress bar, and propagates the output
 * only on success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Services;

namespace VideoForge.ViewModels;

public partial class MuxViewModel : ObservableObject, IProcessingTab
{
    private readonly MainViewModel _main;
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string? _videoFilePath;
    [ObservableProperty] private string? _audioFilePath;
    [ObservableProperty] private string? _outputFilePath;
    /// <summary>
    /// Used as the extension: "mkv" passes ".mkv" to GenerateOutputPath.
    /// </summary>
    [ObservableProperty] private string _outputFormat = "mp4";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isProcessing;

    /// <summary>The containers the output dialog offers, mp4 first.</summary>
    public string[] OutputFormats { get; } = ["mp4", "mkv", "mov"];

    public MuxViewModel(MainViewModel main)
    {
        _main = main;
    }

    partial void OnVideoFilePathChanged(string? value)
    {
        _main.NotifyManualInputChange();
        UpdateOutputPath();
    }

    /// <summary>
    /// Unlike the video path, the audio path plays no part in the output name, so the output is
    /// left as it is.
    /// </summary>
    partial void OnAudioFilePathChanged(string? value)
    {
        _main.NotifyManualInputChange();
    }

    partial void OnOutputFormatChanged(string value)
    {
        UpdateOutputPath();
    }

    private void UpdateOutputPath()
    {
        // Also replaces any path picked in the Save dialog whenever the video or format changes.
        OutputFilePath = string.IsNullOrEmpty(VideoFilePath)
            ? null
            : FFmpegService.GenerateOutputPath(VideoFilePath, "muxed", "." + OutputFormat);
    }

    [RelayCommand]
    private async Task ExecuteCommandAsync()
    {
        if (string.IsNullOrEmpty(VideoFilePath) || string.IsNullOrEmpty(AudioFilePath) || string.IsNullOrEmpty(OutputFilePath))
        {
            MessageBox.Show(Lang.Get("MuxValidation"), "VideoForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _cts = new CancellationTokenSource();
        IsProcessing = true;
        StatusText = Lang.Get("MuxStatus");
        _main.StatusText = StatusText;

        try
        {
            // The rotation check runs before ffmpeg starts. The output's audio codec counts only for
            // .mkv/.webm, where MuxAsync copies the audio file's own codec.
            var videoInfo = await _main.FFmpeg.ProbeAsync(VideoFilePath, _cts.Token);
            // Only the audio codec is kept from this probe; it is the one ResolveRotationOutput
            // weighs for .mkv/.webm.
            var audioCodec = (await _main.FFmpeg.ProbeAsync(AudioFilePath, _cts.Token)).AudioCodec;
            OutputFilePath = _main.ResolveRotationOutput(OutputFilePath, videoInfo, audioCodec, keepsSubtitles: false);

            var progress = new Progress<double>(p => { _main.ProgressValue = p; });
            await _main.FFmpeg.MuxAsync(VideoFilePath, AudioFilePath, OutputFilePath, progress, _cts.Token);
            StatusText = Lang.Get("MuxComplete");
            _main.StatusText = StatusText;
            _main.PropagateOutput(OutputFilePath, this);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run leaves a partial file, so it is deleted here.
            FFmpegService.DeleteIncompleteFile(OutputFilePath);
            StatusText = Lang.Get("Cancelled");
            _main.StatusText = StatusText;
        }
        catch (Exception ex)
        {
            StatusText = Lang.Get("Error", ex.Message);
            _main.StatusText = StatusText;
        }
        finally
        {
            IsProcessing = false;
            // Reset after every run, including failed ones, so the shared bar never keeps a stale
            // value.
            _main.ProgressValue = 0;
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void CancelCommand()
    {
        _cts?.Cancel();
    }
}
