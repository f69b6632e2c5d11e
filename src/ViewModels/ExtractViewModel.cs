/*
 * Backs the extract tab. Choosing an input clears the old probe result, derives an output path and
 * probes the file in the background. A successful probe resets Start and End to the whole file.
 * The user then edits those two fields, or copies a position read from MPC-BE into them, and may
 * collect several ranges in a list. Execute cuts the single Start–End range while the list is
 * empty; otherwise it cuts every listed range and joins them, with optional chapters. Status text
 * is mirrored into MainViewModel, and only a finished run hands its output on to the other tabs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Models;
using VideoForge.Services;

namespace VideoForge.ViewModels;

/// <summary>One range to cut, in seconds; the list shows it as "start - end".</summary>
public record ExtractRange(double Start, double End)
{
    /// <summary>
    /// Both ends are formatted with SecondsToTime, so the list shows the same time format the Start
    /// and End fields accept.
    /// </summary>
    public override string ToString() => $"{FFmpegService.SecondsToTime(Start)} - {FFmpegService.SecondsToTime(End)}";
}

public partial class ExtractViewModel : ObservableObject, IProcessingTab
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Exists only while Execute runs: it is created at the start and disposed and nulled in
    /// finally. CancelCommand's null check makes a click while idle do nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string? _inputFilePath;
    [ObservableProperty] private string? _outputFilePath;
    [ObservableProperty] private MediaInfo? _mediaInfo;
    [ObservableProperty] private string _startTime = "00:00:00.000";
    [ObservableProperty] private string _endTime = "00:00:00.000";
    [ObservableProperty] private string _currentPosition = "";
    [ObservableProperty] private bool _autoDetect;
    [ObservableProperty] private bool _addChapters;
    /// <summary>
    /// -1 means no row is selected; RemoveRange checks the index against Ranges.Count before
    /// removing.
    /// </summary>
    [ObservableProperty] private int _selectedRangeIndex = -1;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isProcessing;

    /// <summary>
    /// Kept in the order the ranges were added, with no sorting, overlap or duplicate check here.
    /// That order is handed as is to ExtractAndMergeAsync.
    /// </summary>
    public ObservableCollection<ExtractRange> Ranges { get; } = new();

    public ExtractViewModel(MainViewModel main)
    {
        _main = main;
    }

    partial void OnInputFilePathChanged(string? value)
    {
        _main.NotifyManualInputChange();
        // Cleared at once so that Execute, which returns when MediaInfo is null, stays idle until
        // the new file's probe has finished.
        MediaInfo = null;
        if (string.IsNullOrEmpty(value))
        {
            OutputFilePath = null;
            return;
        }
        // clip.mp4 gives clip_cut.mp4.
        OutputFilePath = FFmpegService.GenerateOutputPath(value, "cut");
        // Not awaited: the probe catches its own errors.
        _ = ProbeInputAsync(value);
    }

    private async Task ProbeInputAsync(string path)
    {
        try
        {
            var info = await _main.FFmpeg.ProbeAsync(path);
            // A probe that ends after the input changed again is dropped.
            if (path != InputFilePath) return;
            MediaInfo = info;
            StartTime = FFmpegService.SecondsToTime(0);
            // Start and End are overwritten, so edits typed before the probe returns are lost. A
            // 90.5 s file gives Start = SecondsToTime(0) and End = SecondsToTime(90.5).
            EndTime = FFmpegService.SecondsToTime(info.Duration.TotalSeconds);
        }
        catch (Exception ex)
        {
            // On failure MediaInfo stays null, so Execute returns silently until another input is
            // chosen.
            StatusText = Lang.Get("Error", ex.Message);
        }
    }

    partial void OnAutoDetectChanged(bool value) => _main.UpdateMonitoring();

    /// <summary>The Start and End fields as a range, or null unless both are valid and End is later.</summary>
    private ExtractRange? FieldRange()
    {
        // Either field failing the format check yields no range at all, rather than a partial one.
        if (!FFmpegService.IsValidTimeFormat(StartTime) || !FFmpegService.IsValidTimeFormat(EndTime)) return null;
        var range = new ExtractRange(FFmpegService.TimeToSeconds(StartTime), FFmpegService.TimeToSeconds(EndTime));
        // Equal times are refused as well: Start 10 and End 10 give null, and so does End 5 with
        // Start 10.
        return range.End > range.Start ? range : null;
    }

    [RelayCommand]
    private void SetCurrentToStart()
    {
        // CurrentPosition starts as "", which fails the check, so the button does nothing until a
        // position has been read.
        if (FFmpegService.IsValidTimeFormat(CurrentPosition)) StartTime = CurrentPosition;
    }

    [RelayCommand]
    private void SetCurrentToEnd()
    {
        if (FFmpegService.IsValidTimeFormat(CurrentPosition)) EndTime = CurrentPosition;
    }

    [RelayCommand]
    private async Task GetPositionAsync()
    {
        try
        {
            var pos = await _main.MpcBe.GetPositionAsync();
            // A null answer keeps the last position. Any exception shows the fixed not-responding
            // text and drops the exception's own message.
            if (pos != null) CurrentPosition = pos;
        }
        catch { StatusText = Lang.Get("MpcBeNotResponding"); }
    }

    [RelayCommand]
    private void PlayInPlayer()
    {
        if (!string.IsNullOrEmpty(InputFilePath))
            _main.PlayInPlayer(InputFilePath);
    }

    [RelayCommand]
    private void AddRange()
    {
        // Invalid fields add nothing and show no message. A range equal to one already listed is
        // added again.
        if (FieldRange() is { } range) Ranges.Add(range);
    }

    [RelayCommand]
    private void RemoveRange()
    {
        if (SelectedRangeIndex >= 0 && SelectedRangeIndex < Ranges.Count)
            Ranges.RemoveAt(SelectedRangeIndex);
    }

    [RelayCommand]
    private void ClearRanges() => Ranges.Clear();

    [RelayCommand]
    private async Task ExecuteCommandAsync()
    {
        // Returns with no message when the input has not been probed successfully.
        if (string.IsNullOrEmpty(InputFilePath) || string.IsNullOrEmpty(OutputFilePath) || MediaInfo == null) return;

        // With an empty list the Start and End fields are the range.
        var fieldRange = Ranges.Count == 0 ? FieldRange() : null;
        // When the list has entries, the Start and End fields are ignored entirely, even if they
        // are invalid.
        if (Ranges.Count == 0 && fieldRange == null)
        {
            MessageBox.Show(Lang.Get("NoValidRanges"), "VideoForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Subtitles are kept and the audio is copied.
        OutputFilePath = _main.ResolveRotationOutput(OutputFilePath, MediaInfo, null, keepsSubtitles: true);
        // Copied once so that the cut, the cleanup after a cancel and PropagateOutput all use the
        // same path, whatever happens to the bound property during the awaits.
        var output = OutputFilePath;
        var duration = MediaInfo.Duration.TotalSeconds;

        _cts = new CancellationTokenSource();
        IsProcessing = true;
        StatusText = Lang.Get("Processing");
        _main.StatusText = StatusText;

        try
        {
            // A Progress created on the UI thread posts each report back to it, so the status
            // properties are set from the UI thread.
            var progress = new Progress<string>(text => { StatusText = text; _main.StatusText = text; });
            if (fieldRange != null)
                await _main.FFmpeg.ExtractAsync(InputFilePath, fieldRange.Start, fieldRange.End, output, duration, progress, _cts.Token);
            else
                await _main.FFmpeg.ExtractAndMergeAsync(InputFilePath, Ranges.Select(r => (r.Start, r.End)).ToList(), output, duration, AddChapters, progress, _cts.Token);
            StatusText = Lang.Get("ExtractComplete");
            _main.StatusText = StatusText;
            // Reached only when the cut finished without throwing, so a cancelled or failed run
            // never feeds another tab.
            _main.PropagateOutput(output, this);
        }
        catch (OperationCanceledException)
        {
            FFmpegService.DeleteIncompleteFile(output);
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
            // Runs on every exit path, which ends the processing state and lets the next Execute
            // create a fresh token source.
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
