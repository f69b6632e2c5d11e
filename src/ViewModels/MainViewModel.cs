using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VideoForge.Models;
using VideoForge.Services;
using System.Text.Json;

namespace VideoForge.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // Processing Tabs
    public MergeViewModel Merge { get; }
    public ExtractViewModel Extract { get; }
    public VolumeViewModel Volume { get; }
    public EncodeViewModel Encode { get; }
    public ChapterViewModel Chapter { get; }
    public DemuxViewModel Demux { get; }
    public MuxViewModel Mux { get; }
    private IProcessingTab[] ProcessingTabs => [Merge, Extract, Volume, Encode, Chapter, Demux, Mux];

    public bool IsAnyTabProcessing => ProcessingTabs.Any(t => t.IsProcessing);

    public async Task CancelAllTabsAsync()
    {
        var tabs = ProcessingTabs;
        var idle = new TaskCompletionSource();

        // Subscribing before cancelling means a tab that goes idle during its cancel command still
        // completes the wait.
        PropertyChangedEventHandler handler = (_, e) =>
        {
            if (e.PropertyName == nameof(IProcessingTab.IsProcessing) && !IsAnyTabProcessing)
                idle.TrySetResult();
        };

        foreach (var tab in tabs)
            tab.PropertyChanged += handler;

        try
        {
            foreach (var tab in tabs)
                tab.CancelCommandCommand.Execute(null);

            // Covers tabs that were already idle or stopped synchronously, when no IsProcessing
            // change will arrive; TrySetResult tolerates being hit twice.
            if (!IsAnyTabProcessing)
                idle.TrySetResult();

            await idle.Task;
        }
        finally
        {
            foreach (var tab in tabs)
                tab.PropertyChanged -= handler;
        }
    }

    // Services
    public FFmpegService FFmpeg { get; } = new();
    public MpcBeService MpcBe { get; } = new(13579);

    // UI state
    [ObservableProperty]
    private string _statusText = Lang.Get("Ready");

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private bool _chainOutput = true;

    /// <summary>True when ChainOutput checkbox should be editable. False when checked AND another tab has output.</summary>
    [ObservableProperty]
    private bool _chainOutputEnabled = true;

    [ObservableProperty]
    private int _activeTabIndex;

    public MainViewModel()
    {
        var settings = AppSettings.Load();
        FFmpeg.SetPaths(settings.FfmpegDirectory);
        MpcBe.MpcBePath = settings.MpcBePath;

        Merge = new MergeViewModel(this);
        Extract = new ExtractViewModel(this);
        Volume = new VolumeViewModel(this);
        Encode = new EncodeViewModel(this);
        Chapter = new ChapterViewModel(this);
        Demux = new DemuxViewModel(this);
        Mux = new MuxViewModel(this);

        MpcBe.PauseDetected += OnPauseDetected;
    }

    private void OnPauseDetected(string position)
    {
        // The pause position goes only to the active tab, and only when its AutoDetect is on; any
        // other tab index ignores it.
        switch (ActiveTabIndex)
        {
            case 1: // Extract
                if (Extract.AutoDetect) Extract.CurrentPosition = position;
                break;
            case 4: // Chapter
                if (Chapter.AutoDetect) Chapter.ChapterTime = position;
                break;
        }
    }

    public void UpdateMonitoring()
    {
        // Monitoring keeps running while either tab still wants positions.
        if (Extract.AutoDetect || Chapter.AutoDetect)
            MpcBe.StartMonitoring();
        else
            MpcBe.StopMonitoring();
    }

    /// <summary>True while a programmatic propagation is in progress — prevents NotifyManualInputChange from reacting.</summary>
    public bool IsPropagating { get; private set; }

    /// <summary>
    /// Propagate an output path to all other tabs' video input, then disable ChainOutput checkbox.
    /// Audio outputs use separate propagation via PropagateAudioOutput.
    /// </summary>
    public void PropagateOutput(string outputPath, object? source = null)
    {
        if (!ChainOutput || outputPath == null) return;
        // Set so that input changes made here are not taken as manual edits by
        // NotifyManualInputChange.
        IsPropagating = true;
        try
        {
            // The source tab is skipped so that its own input stays unchanged.
            if (source != Extract) Extract.InputFilePath = outputPath;
            if (source != Volume) Volume.InputFilePath = outputPath;
            if (source != Encode) Encode.InputFilePath = outputPath;
            if (source != Chapter) Chapter.InputFilePath = outputPath;
            if (source != Demux) Demux.InputFilePath = outputPath;
            // Mux takes the path as its video input rather than a general input file.
            if (source != Mux) Mux.VideoFilePath = outputPath;
        }
        finally
        {
            IsPropagating = false;
        }

        // Reached only after every assignment succeeds; an empty outcome (chain off or null path)
        // leaves the checkbox state alone.
        ChainOutputEnabled = false;
    }

    /// <summary>
    /// Propagate an audio output path to Mux's audio input.
    /// Used by Demux, Encode, and other tabs producing audio files.
    /// </summary>
    public void PropagateAudioOutput(string outputPath, object? source = null)
    {
        if (!ChainOutput || outputPath == null) return;
        IsPropagating = true;
        try
        {
            if (source != Mux) Mux.AudioFilePath = outputPath;
        }
        finally
        {
            IsPropagating = false;
        }

        ChainOutputEnabled = false;
    }

    /// <summary>
    /// Re-enable ChainOutput when a user manually changes any tab's input file.
    /// Only triggers a UI update if the new state is actually different to avoid circular loops.
    /// </summary>
    public void NotifyManualInputChange()
    {
        // Writes only when the state actually flips, which avoids a redundant change notification.
        if (!IsPropagating && !ChainOutputEnabled)
        {
            ChainOutputEnabled = true;
        }
    }

    public void SetFfmpegPath(string directory)
    {
        FFmpeg.SetPaths(directory);
        SaveSettings();
    }

    public void SetMpcBePath(string path)
    {
        MpcBe.MpcBePath = path;
        SaveSettings();
    }

    /// <summary>
    /// A null directory shows the localized fallback text instead.
    /// </summary>
    public string FfmpegLocationText => FFmpeg.FfmpegDirectory ?? Lang.Get("FfmpegSystemPath");

    public string MpcBeLocationText => MpcBe.MpcBePath ?? Lang.Get("MpcBeFileAssociation");

    /// <summary>Opens the file in MPC-BE, or shows an error if the player could not be launched.</summary>
    public void PlayInPlayer(string filePath)
    {
        if (!MpcBe.OpenFile(filePath))
        {
            MessageBox.Show(
                Lang.Get("MpcBeLaunchFailed", MpcBeLocationText),
                "VideoForge",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The rotation check of the tabs that stream-copy video, made when Execute runs: the output's
    /// extension follows the container that keeps the source's rotation, and the advice, if any, is
    /// shown once. Returns the output path to write.
    /// </summary>
    public string ResolveRotationOutput(string outputPath, MediaInfo? sourceInfo, string? outputAudioCodec, bool keepsSubtitles)
    {
        var extension = FFmpegService.ResolveRotationExtension(Path.GetExtension(outputPath), sourceInfo, outputAudioCodec, keepsSubtitles);
        var notice = Lang.RotationNotice(FFmpegService.AdviseRotationOutput(extension, sourceInfo, outputAudioCodec, keepsSubtitles));
        if (notice != null)
            MessageBox.Show(notice, "VideoForge", MessageBoxButton.OK, MessageBoxImage.Information);
        // A changed extension must not land on an earlier output, so a taken name is numbered.
        return extension == Path.GetExtension(outputPath) ? outputPath
            : FFmpegService.FreeOutputPath(Path.GetDirectoryName(outputPath) ?? "", Path.GetFileNameWithoutExtension(outputPath), extension);
    }

    private void SaveSettings()
    {
        // Both paths are written each time, so changing one keeps the other's current value.
        AppSettings.Update(s =>
        {
            s.FfmpegDirectory = FFmpeg.FfmpegDirectory;
            s.MpcBePath = MpcBe.MpcBePath;
        });
    }
}
