/*
 * Holds an ordered list of files to join, which the user can add to, remove from and reorder, and
 * names the output after the first file once the list is no longer empty. The execute command
 * checks the list, probes the first file, runs the merge with progress shown on the main view
 * model and writes each status both here and there. A finished output is handed on through
 * PropagateOutput. The cancel command acts only through the token source that exists while a merge
 * runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Services;

namespace VideoForge.ViewModels;

public partial class MergeViewModel : ObservableObject, IProcessingTab
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Created when a merge starts and disposed and nulled in its finally block, so it is null
    /// whenever no merge is running.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<string> Files { get; } = new();

    /// <summary>
    /// -1 means no row is selected; the commands below check the range before using it.
    /// </summary>
    [ObservableProperty] private int _selectedIndex = -1;
    [ObservableProperty] private string? _outputFilePath;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isProcessing;

    public MergeViewModel(MainViewModel main)
    {
        _main = main;
        // An emptied list empties the output path, so the next files get a fresh name.
        Files.CollectionChanged += (_, _) => { if (Files.Count == 0) OutputFilePath = null; };
    }

    [RelayCommand]
    private void AddFiles(string[] files)
    {
        foreach (var file in files) Files.Add(file);
        _main.NotifyManualInputChange();
        // A path that is already set is kept, so adding more files later does not rename the
        // output.
        if (string.IsNullOrEmpty(OutputFilePath) && Files.Count > 0)
            // Joined VOBs go to MKV: MergeAsync turns DVD LPCM into PCM, which a .vob can't carry.
            OutputFilePath = FFmpegService.GenerateOutputPath(Files[0], "merged", FFmpegService.IsVobFile(Files[0]) ? ".mkv" : null);
    }

    [RelayCommand]
    private void RemoveSelected()
    {
        if (SelectedIndex >= 0 && SelectedIndex < Files.Count)
            Files.RemoveAt(SelectedIndex);
    }

    [RelayCommand]
    private void MoveUp()
    {
        int i = SelectedIndex;
        // Index 0 cannot move up, and an index left over from a shorter list is ignored.
        if (i <= 0 || i >= Files.Count) return;
        Files.Move(i, i - 1);
        // The selection follows the moved file, so repeated clicks keep moving the same entry.
        SelectedIndex = i - 1;
    }

    [RelayCommand]
    private void MoveDown()
    {
        int i = SelectedIndex;
        // With 3 files, index 2 is the last one and returns here.
        if (i < 0 || i >= Files.Count - 1) return;
        Files.Move(i, i + 1);
        SelectedIndex = i + 1;
    }

    [RelayCommand]
    private void ClearAll()
    {
        // The CollectionChanged handler sees Count 0 and clears OutputFilePath.
        Files.Clear();
    }

    [RelayCommand]
    private async Task ExecuteCommandAsync()
    {
        // A merge needs at least two files and a place to write them.
        if (Files.Count < 2 || string.IsNullOrEmpty(OutputFilePath)) return;

        // The streams are copied, so every file must share one container (compared case-blind).
        if (Files.Select(f => Path.GetExtension(f).ToLowerInvariant()).Distinct().Count() > 1)
        {
            MessageBox.Show(Lang.Get("MergeMixedFormat"), "VideoForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _cts = new CancellationTokenSource();
        IsProcessing = true;
        // A copy, so edits to Files during the merge do not change the list being merged.
        var files = Files.ToList();
        StatusText = Lang.Get("MergeStatus", files.Count);
        _main.StatusText = StatusText;

        try
        {
            // The rotation check reads the first file; audio is copied and subtitles are kept.
            var info = await _main.FFmpeg.ProbeAsync(files[0], _cts.Token);
            OutputFilePath = _main.ResolveRotationOutput(OutputFilePath, info, null, keepsSubtitles: true);

            var progress = new Progress<double>(p => { _main.ProgressValue = p; });
            var output = await _main.FFmpeg.MergeAsync(files, OutputFilePath, progress, _cts.Token);
            StatusText = Lang.Get("MergeComplete");
            _main.StatusText = StatusText;
            _main.PropagateOutput(output, this);
        }
        catch (OperationCanceledException)
        {
            // OutputFilePath may already hold the path returned by ResolveRotationOutput, so that
            // is the file deleted.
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
            // Resets the shared progress bar after success, cancel or error alike.
            _main.ProgressValue = 0;
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void CancelCommand()
    {
        // Does nothing when no merge is running.
        _cts?.Cancel();
    }
}
