/*
 * Extracts the audio track of a chosen media file into its own file through the shared FFmpeg
 * service. Setting the input path starts a probe that records the audio codec. The codec and the
 * chosen format then pick the output file's extension and a name that is not yet taken. The
 * execute command runs the demux with progress and cancellation, mirrors its status text to the
 * main view model, and hands the finished path back to it.
 */
using System;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Services;

namespace VideoForge.ViewModels;

using System.Threading;
using System.Threading.Tasks;

public partial class DemuxViewModel : ObservableObject, IProcessingTab
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Holds a token source only while a run is active; at other times it is null, so cancelling
    /// does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string? _inputFilePath;
    [ObservableProperty] private string? _outputFilePath;
    [ObservableProperty] private string _outputFormat = "copy";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isProcessing;

    /// <summary>
    /// Empty means there is no input, the probe failed, or the file reports no audio codec; in that
    /// case the execute command refuses to run.
    /// </summary>
    private string _detectedAudioCodec = "";

    public DemuxViewModel(MainViewModel main)
    {
        _main = main;
    }

    partial void OnInputFilePathChanged(string? value)
    {
        _main.NotifyManualInputChange();
        // The probe is started without being awaited, so the setter returns at once;
        // ProbeInputAsync catches probe failures itself.
        _ = ProbeInputAsync();
    }

    partial void OnOutputFormatChanged(string value)
    {
        UpdateOutputPath();
    }

    private async Task ProbeInputAsync()
    {
        if (string.IsNullOrEmpty(InputFilePath))
        {
            _detectedAudioCodec = "";
            UpdateOutputPath();
            return;
        }

        // A probe that ends after the input changed again is dropped.
        var path = InputFilePath;
        try
        {
            var info = await _main.FFmpeg.ProbeAsync(path);
            if (path != InputFilePath) return;
            _detectedAudioCodec = info.AudioCodec ?? "";
        }
        catch
        {
            if (path != InputFilePath) return;
            _detectedAudioCodec = "";
        }

        UpdateOutputPath();
    }

    private void UpdateOutputPath()
    {
        if (string.IsNullOrEmpty(InputFilePath))
        {
            OutputFilePath = null;
            return;
        }

        var dir = Path.GetDirectoryName(InputFilePath) ?? "";
        var name = Path.GetFileNameWithoutExtension(InputFilePath);
        // For example, C:\v\clip.mp4 with format "wav" gives C:\v\clip_audio.wav. Any other format
        // uses the extension mapped from the detected codec, and falls back to .mka when no codec
        // is known.
        var ext = OutputFormat == "wav" ? ".wav"
            : !string.IsNullOrEmpty(_detectedAudioCodec) ? FFmpegService.AudioExtensionForCodec(_detectedAudioCodec) : ".mka";

        // A taken name is numbered, so no existing file is overwritten: if clip_audio.aac exists,
        // clip_audio_2.aac is tried next.
        OutputFilePath = FFmpegService.FreeOutputPath(dir, $"{name}_audio", ext);
    }

    [RelayCommand]
    private async Task ExecuteCommandAsync()
    {
        if (string.IsNullOrEmpty(InputFilePath) || string.IsNullOrEmpty(OutputFilePath))
        {
            MessageBox.Show(Lang.Get("DemuxValidation"), "VideoForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrEmpty(_detectedAudioCodec))
        {
            MessageBox.Show(Lang.Get("DemuxNoAudio"), "VideoForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _cts = new CancellationTokenSource();
        IsProcessing = true;
        StatusText = Lang.Get("DemuxStatus");
        _main.StatusText = StatusText;

        try
        {
            var progress = new Progress<double>(p => { _main.ProgressValue = p; });
            await _main.FFmpeg.DemuxAudioAsync(InputFilePath, OutputFilePath, OutputFormat, progress, _cts.Token);
            StatusText = Lang.Get("DemuxComplete");
            _main.StatusText = StatusText;
            _main.PropagateAudioOutput(OutputFilePath, this);
        }
        catch (OperationCanceledException)
        {
            // On cancel, the partly written output is removed before the status is updated.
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
            // The shared progress bar is reset so no stale value from this run remains.
            _main.ProgressValue = 0;
            // The source is disposed and cleared, so a cancel pressed after the run finishes is a
            // no-op.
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
