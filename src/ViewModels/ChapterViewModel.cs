/*
 * Backs the chapter-editing tab. It keeps an editable list of chapter marks, fills it from the
 * media file, a text file or the player position, and writes it back into the file. MP4-family
 * files go through Mp4ChapterWriter, and other formats go through the FFmpeg service reached via
 * the main view model. Setting the input path generates an output path and starts a background
 * chapter load whose result is discarded if the path has changed by the time it finishes.
 * ExecuteAsync is the shared entry point: it reports into both status texts and rethrows failures
 * to its caller.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Models;
using VideoForge.Services;
using Microsoft.Win32;

namespace VideoForge.ViewModels;

public partial class ChapterViewModel : ObservableObject, IProcessingTab
{
    /// <summary>
    /// Host view model that supplies the FFmpeg service, the MPC-BE client, the player and the
    /// global status text.
    /// </summary>
    private readonly MainViewModel _main;

    [ObservableProperty] private string? _inputFilePath;
    [ObservableProperty] private string? _outputFilePath;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private bool _autoDetect;
    /// <summary>
    /// Exists only while ExecuteCommandAsync runs, so CancelCommand does nothing at other times.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<ChapterInfo> Chapters { get; } = new();

    [ObservableProperty] private string _chapterTime = "00:00:00.000";
    [ObservableProperty] private string _chapterName = "";
    [ObservableProperty] private int _selectedChapterIndex = -1;

    public ChapterViewModel(MainViewModel main)
    {
        _main = main;
    }

    /// <summary>
    /// Lookups ignore case, so ".MKV" and ".mkv" both match.
    /// </summary>
    private static readonly HashSet<string> ChapterSupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".webm"
    };

    /// <summary>
    /// Example: "clip.MOV" yields ".mov", which is in the set, so the result is true.
    /// </summary>
    public static bool IsChapterSupported(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ChapterSupportedExtensions.Contains(ext);
    }

    /// <summary>
    /// Errors are swallowed here, so a failed probe leaves the current list and status unchanged.
    /// </summary>
    private async Task AutoLoadChaptersAsync(string filePath)
    {
        try
        {
            var chapters = await _main.FFmpeg.ExtractChaptersAsync(filePath);
            // An extraction that ends after the input changed again is dropped.
            if (filePath != InputFilePath) return;
            // The extracted chapters replace the list rather than merging with it.
            Chapters.Clear();
            foreach (var ch in chapters) Chapters.Add(ch);
            StatusText = chapters.Count > 0 ? Lang.Get("ChapterExtracted", chapters.Count) : Lang.Get("NoChaptersFound");
        }
        catch { /* ignore auto-load errors */ }
    }

    [RelayCommand]
    private void AddChapter()
    {
        // An invalid time is ignored silently and both input fields keep their text so it can be
        // corrected.
        if (!FFmpegService.IsValidTimeFormat(ChapterTime)) return;
        double seconds = FFmpegService.TimeToSeconds(ChapterTime);
        // A default name is numbered from the count before insertion, so with two chapters the new
        // one is "Chapter 3" wherever it lands.
        var chapter = new ChapterInfo
        {
            Time = TimeSpan.FromSeconds(seconds),
            Name = string.IsNullOrWhiteSpace(ChapterName) ? $"Chapter {Chapters.Count + 1}" : ChapterName
        };
        // Insert in sorted order
        int insertAt = 0;
        // Finds the slot after the last chapter whose time is not later than the new one, so equal
        // times go after existing entries. Example: times 0, 60 and 120 with a new 60 give
        // insertAt = 2. This keeps the list ordered only if it was already sorted.
        for (int i = 0; i < Chapters.Count; i++)
        {
            if (Chapters[i].Time <= chapter.Time) insertAt = i + 1;
            else break;
        }
        Chapters.Insert(insertAt, chapter);
        // Clears the inputs only after a successful add.
        ChapterTime = "00:00:00.000";
        ChapterName = "";
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        // The index is -1 when nothing is selected, so this guard also covers an empty selection.
        if (SelectedChapterIndex >= 0 && SelectedChapterIndex < Chapters.Count)
            Chapters.RemoveAt(SelectedChapterIndex);
    }

    [RelayCommand]
    private void ClearAll()
    {
        Chapters.Clear();
    }

    [RelayCommand]
    private async Task GetPositionAsync()
    {
        try
        {
            // A null position leaves the field as it is, and a thrown error is reported as the
            // player not responding.
            var pos = await _main.MpcBe.GetPositionAsync();
            if (pos != null) ChapterTime = pos;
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
    private async Task ExtractFromFileAsync(CancellationToken ct)
    {
        if (InputFilePath == null) return;
        IsProcessing = true;
        try
        {
            var chapters = await _main.FFmpeg.ExtractChaptersAsync(InputFilePath, ct);
            Chapters.Clear();
            foreach (var ch in chapters) Chapters.Add(ch);
            StatusText = chapters.Count > 0 ? Lang.Get("ChapterExtracted", chapters.Count) : Lang.Get("NoChaptersFound");
        }
        catch (Exception ex)
        {
            StatusText = Lang.Get("Error", ex.Message);
        }
        finally { IsProcessing = false; }
    }

    [RelayCommand]
    private async Task LoadFromTxtAsync()
    {
    }

    /// <summary>
    /// Reads lines of the form "time name", for example "00:01:30.000 Intro" becomes 90 s named
    /// "Intro". Blank lines, lines without a space and lines whose first token fails the time check
    /// are skipped. Kept lines stay in file order and are not sorted.
    /// </summary>
    public async Task LoadChaptersFromTxt(string filePath)
    {
        try
        {
            var lines = await File.ReadAllLinesAsync(filePath);
            // Clearing happens after the read succeeds, so an unreadable file keeps the old list.
            Chapters.Clear();
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;
                // Format: HH:MM:SS.mmm ChapterName
                int spaceIdx = trimmed.IndexOf(' ');
                if (spaceIdx < 0) continue;
                var timeStr = trimmed[..spaceIdx];
                var name = trimmed[(spaceIdx + 1)..].Trim();
                if (FFmpegService.IsValidTimeFormat(timeStr))
                {
                    double seconds = FFmpegService.TimeToSeconds(timeStr);
                    Chapters.Add(new ChapterInfo { Time = TimeSpan.FromSeconds(seconds), Name = name });
                }
            }
            // The count is the number of lines accepted, not the number of lines in the file.
            StatusText = Lang.Get("ChapterExtracted", Chapters.Count);
        }
        catch (Exception ex) { StatusText = Lang.Get("Error", ex.Message); }
    }

    public async Task SaveChaptersToTxt(string filePath)
    {
        try
        {
            // Lines are written sorted by time even if the in-memory list is not.
            var lines = Chapters.OrderBy(c => c.Time).Select(c => $"{c.TimeString} {c.Name}");
            await File.WriteAllLinesAsync(filePath, lines);
            StatusText = $"Saved {Chapters.Count} chapters to TXT";
        }
        catch (Exception ex) { StatusText = Lang.Get("Error", ex.Message); }
    }

    [RelayCommand]
    private async Task ExecuteCommandAsync()
    {
        // A fresh source per run lets CancelCommand stop this execution.
        _cts = new CancellationTokenSource();
        try
        {
            await ExecuteAsync(_cts.Token);
            // Output is propagated only after ExecuteAsync completes without throwing, and its
            // errors have already been shown in the status text.
            _main.PropagateOutput(InputFilePath, this);
        }
        catch { }
        finally { _cts.Dispose(); _cts = null; }
    }

    [RelayCommand]
    private void CancelCommand() => _cts?.Cancel();

    [RelayCommand]
    private async Task RemoveFromFileAsync(CancellationToken ct)
    {
        if (InputFilePath == null) return;
        if (!IsChapterSupported(InputFilePath))
        {
            StatusText = Lang.Get("ChapterNotSupported");
            return;
        }
        IsProcessing = true;
        try
        {
            // Writing an empty chapter list is how chapters are removed from files the writer
            // accepts; other formats go through FFmpeg.
            if (Mp4ChapterWriter.IsSupported(InputFilePath))
            {
                await Task.Run(() => Mp4ChapterWriter.WriteChapters(InputFilePath, Array.Empty<ChapterInfo>()), ct);
            }
            else
            {
                await _main.FFmpeg.RemoveChaptersAsync(InputFilePath, ct);
            }
            // The list is cleared only after removal succeeds.
            Chapters.Clear();
            StatusText = Lang.Get("ChapterRemoved");
        }
        catch (Exception ex)
        {
            StatusText = Lang.Get("Error", ex.Message);
        }
        finally { IsProcessing = false; }
    }

    public async Task ExecuteAsync(CancellationToken ct)
    {
        // With no file or no chapters this returns without touching either status text.
        if (InputFilePath == null || Chapters.Count == 0) return;
        if (!IsChapterSupported(InputFilePath))
        {
            StatusText = Lang.Get("ChapterNotSupported");
            return;
        }
        IsProcessing = true;
        StatusText = Lang.Get("Processing");
        // Mirrors the tab status into the main window status.
        _main.StatusText = StatusText;
        try
        {
            if (Mp4ChapterWriter.IsSupported(InputFilePath))
            {
                // Direct MP4 write, no FFmpeg needed
                await Task.Run(() => Mp4ChapterWriter.WriteChapters(InputFilePath, Chapters.ToList()), ct);
            }
            else
            {
                // Fallback to FFmpeg for MKV etc.
                await _main.FFmpeg.WriteChaptersAsync(InputFilePath, Chapters.ToList(), ct);
            }
            StatusText = Lang.Get("ChapterWritten", Chapters.Count);
            _main.StatusText = StatusText;
        }
        catch (OperationCanceledException)
        {
            StatusText = Lang.Get("Cancelled");
            _main.StatusText = StatusText;
            // Rethrowing lets ExecuteCommandAsync skip propagation and lets other callers see the
            // cancellation.
            throw;
        }
        catch (Exception ex)
        {
            StatusText = Lang.Get("Error", ex.Message);
            _main.StatusText = StatusText;
            throw;
        }
        finally { IsProcessing = false; }
    }

    partial void OnInputFilePathChanged(string? value)
    {
        // The main view model is told about the manual change before any other work.
        _main.NotifyManualInputChange();
        if (value != null)
        {
            // The output path is set even for unsupported types, before the support check.
            OutputFilePath = FFmpegService.GenerateOutputPath(value, "chapters");

            if (!IsChapterSupported(value))
            {
                StatusText = Lang.Get("ChapterNotSupported");
                return;
            }

            // Fire-and-forget load; the OnlyOnFaulted continuation observes any fault so it does
            // not go unobserved.
            _ = AutoLoadChaptersAsync(value).ContinueWith(_ => { },
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// Toggling auto-detect asks the main view model to refresh its monitoring.
    /// </summary>
    partial void OnAutoDetectChanged(bool value) => _main.UpdateMonitoring();
}
