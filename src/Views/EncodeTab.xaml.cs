/*
 * Code-behind for the encode options panel. It fills the codec, encoder, preset, resolution,
 * frame-rate, thread and audio combo boxes from static tables on EncodeViewModel. After each
 * handled selection or bitrate change, SyncSelections pushes every chosen item tag into the view
 * model. Codec choice drives the encoder list, and the encoder drives the preset list. A new
 * MediaInfo re-picks the codec and rebuilds the audio choices, and language changes relabel
 * localized items in place.
 */
using System.Windows;
using System.Windows.Controls;
using VideoForge.ViewModels;

namespace VideoForge.Views;

public partial class EncodeTab : UserControl
{
    /// <summary>
    /// Null until Initialize runs; the methods that depend on it return early while it is null.
    /// </summary>
    private EncodeViewModel? _vm;

    public EncodeTab()
    {
        InitializeComponent();
    }

    public void Initialize(EncodeViewModel vm)
    {
        _vm = vm;
        DataContext = vm;

        InitVideoOptions();
        InitAudioOptions();
        UpdateBitrateLabel();

        vm.PropertyChanged += (_, e) =>
        {
            // A new media description updates the info texts, picks a codec matching the source,
            // and rebuilds the audio codec list around the source's audio codec. A null MediaInfo
            // leaves everything as it was.
            if (e.PropertyName == nameof(EncodeViewModel.MediaInfo) && vm.MediaInfo != null)
            {
                txtVideoInfo.Text = vm.MediaInfo.VideoDisplayString();
                txtAudioInfo.Text = vm.MediaInfo.AudioDisplayString();
                AutoSelectCodec();
                UpdateAudioCodecOptions();
            }
            else if (e.PropertyName == nameof(EncodeViewModel.LogText))
            {
                // The log box is refreshed asynchronously on the control's dispatcher. The caret
                // position and selection length are saved before the Text assignment and restored
                // after it, so replacing the whole text keeps the user's caret and selection.
                Dispatcher.BeginInvoke(() =>
                {
                    var caret = txtLog.SelectionStart;
                    var sel = txtLog.SelectionLength;
                    txtLog.Text = vm.LogText;
                    txtLog.SelectionStart = caret;
                    txtLog.SelectionLength = sel;
                });
            }
        };

        LangProvider.Instance.PropertyChanged += (_, __) => RefreshLanguage();
    }

    private void RefreshLanguage()
    {
        // Only item 0 is relabelled, which matches InitVideoOptions when the "original" entry
        // comes first in Resolutions and FrameRates.
        if (cmbResolution.Items.Count > 0 && cmbResolution.Items[0] is ComboBoxItem resItem)
            resItem.Content = Lang.Get("Original");
        if (cmbFrameRate.Items.Count > 0 && cmbFrameRate.Items[0] is ComboBoxItem fpsItem)
            fpsItem.Content = Lang.Get("Original");

        // Rebuilding the presets relocalizes their notes; the encoder is the same, so the user's
        // preset is selected again at its index.
        var presetIndex = cmbPreset.SelectedIndex;
        // PopulatePresets selects the recommended preset itself; the saved index overrides that
        // straight after, and a saved -1 leaves no preset selected.
        PopulatePresets();
        cmbPreset.SelectedIndex = presetIndex;
        UpdateAudioParamsVisibility();

        // Refresh readonly info texts
        if (_vm?.MediaInfo != null)
        {
            txtVideoInfo.Text = _vm.MediaInfo.VideoDisplayString();
            txtAudioInfo.Text = _vm.MediaInfo.AudioDisplayString();
        }
        // Status is reassigned only after encoder detection has finished; before that, the status
        // shown is left as it is.
        if (_vm != null && _vm.IsEncoderDetectionDone)
            _vm.StatusText = _vm.DetectedEncodersText;
    }

    private void InitVideoOptions()
    {
        // Items follow the order of EncodeViewModel.Codecs, which AutoSelectCodec relies on when
        // it selects by array index.
        foreach (var (id, label, _) in EncodeViewModel.Codecs)
        {
            cmbCodec.Items.Add(new ComboBoxItem { Content = label, Tag = id });
        }
        cmbCodec.SelectedIndex = 0;

        foreach (var (val, label) in EncodeViewModel.Resolutions)
        {
            cmbResolution.Items.Add(new ComboBoxItem
            {
                Content = val == "original" ? Lang.Get("Original") : label,
                Tag = val
            });
        }
        cmbResolution.SelectedIndex = 0;

        foreach (var (val, label) in EncodeViewModel.FrameRates)
        {
            cmbFrameRate.Items.Add(new ComboBoxItem
            {
                Content = val == "original" ? Lang.Get("Original") : label,
                Tag = val
            });
        }
        cmbFrameRate.SelectedIndex = 0;

        // Threads are listed from MaxThreads down to 1, so index 0 is the maximum. For example,
        // MaxThreads 8 gives "8 (Max)", "7", …, "1", with string tags "8" to "1" that
        // GetSelectedTag can read.
        for (int i = EncodeViewModel.MaxThreads; i >= 1; i--)
        {
            cmbThreads.Items.Add(new ComboBoxItem
            {
                Content = i == EncodeViewModel.MaxThreads ? $"{i} (Max)" : $"{i}",
                Tag = i.ToString()
            });
        }
        cmbThreads.SelectedIndex = 0;
    }

    private void InitAudioOptions()
    {
        // Only Copy exists until a MediaInfo arrives; UpdateAudioCodecOptions then adds the
        // re-encode option.
        cmbAudioCodec.Items.Add(new ComboBoxItem { Content = "Copy", Tag = "copy" });
        cmbAudioCodec.SelectedIndex = 0;

        foreach (var br in EncodeViewModel.AudioBitrates)
            cmbAudioBitrate.Items.Add(new ComboBoxItem { Content = $"{br} kbps", Tag = br });
        // Bitrate and sample rate default to their second table entry; a loaded file may replace
        // these in UpdateAudioCodecOptions.
        cmbAudioBitrate.SelectedIndex = 1;

        foreach (var sr in EncodeViewModel.SampleRates)
            cmbSampleRate.Items.Add(new ComboBoxItem { Content = $"{sr} Hz", Tag = sr });
        cmbSampleRate.SelectedIndex = 1;

        foreach (var (val, label) in EncodeViewModel.BitDepths)
            cmbBitDepth.Items.Add(new ComboBoxItem { Content = label, Tag = val });
        cmbBitDepth.SelectedIndex = 0;

        UpdateAudioParamsVisibility();
    }

    private void UpdateAudioCodecOptions()
    {
        // Rebuilds Copy plus one re-encode choice derived from the source audio codec, then
        // matches bitrate and sample rate to the source.
        if (_vm?.MediaInfo == null) return;

        // Remember current selection
        var prevTag = GetSelectedTag(cmbAudioCodec);

        cmbAudioCodec.Items.Clear();
        cmbAudioCodec.Items.Add(new ComboBoxItem { Content = "Copy", Tag = "copy" });

        var reencodeOption = EncodeViewModel.GetAudioReencodeOption(_vm.MediaInfo.AudioCodec);
        cmbAudioCodec.Items.Add(new ComboBoxItem
        {
            Content = $"{reencodeOption.Label} (Re-encode)",
            Tag = reencodeOption.Encoder
        });

        // Copy is the default. An earlier re-encode choice is restored only if its encoder tag
        // equals the new option's tag, so a source with a different audio codec falls back to
        // Copy.
        cmbAudioCodec.SelectedIndex = 0;
        if (prevTag != null && prevTag != "copy")
        {
            for (int i = 0; i < cmbAudioCodec.Items.Count; i++)
            {
                if ((cmbAudioCodec.Items[i] as ComboBoxItem)?.Tag as string == prevTag)
                {
                    cmbAudioCodec.SelectedIndex = i;
                    break;
                }
            }
        }

        // Auto-select matching audio bitrate
        if (_vm.MediaInfo.AudioBitrate > 0)
        {
            // Integer division by 1000 turns 192000 into "192" and 128500 into "128". The result
            // is matched against the item tags as a string, and if nothing matches the current
            // selection stays.
            var kbps = (_vm.MediaInfo.AudioBitrate / 1000).ToString();
            for (int i = 0; i < cmbAudioBitrate.Items.Count; i++)
            {
                if ((cmbAudioBitrate.Items[i] as ComboBoxItem)?.Tag as string == kbps)
                {
                    cmbAudioBitrate.SelectedIndex = i;
                    break;
                }
            }
        }

        // Auto-select matching sample rate
        if (_vm.MediaInfo.SampleRate > 0)
        {
            // Also compared as a string: 48000 selects the item tagged "48000", and an unlisted
            // rate leaves the selection unchanged.
            var hz = _vm.MediaInfo.SampleRate.ToString();
            for (int i = 0; i < cmbSampleRate.Items.Count; i++)
            {
                if ((cmbSampleRate.Items[i] as ComboBoxItem)?.Tag as string == hz)
                {
                    cmbSampleRate.SelectedIndex = i;
                    break;
                }
            }
        }
    }

    public void PopulateEncoders()
    {
        if (_vm == null) return;
        // With no codec selected this falls back to "h264". A codec missing from AvailableEncoders
        // leaves the encoder list empty and unselected.
        var codec = GetSelectedTag(cmbCodec) ?? "h264";
        cmbEncoder.Items.Clear();

        if (_vm.AvailableEncoders.TryGetValue(codec, out var encoders))
        {
            foreach (var (id, label) in encoders)
                cmbEncoder.Items.Add(new ComboBoxItem { Content = label, Tag = id });
        }

        if (cmbEncoder.Items.Count > 0)
            cmbEncoder.SelectedIndex = 0;
    }

    private void PopulatePresets()
    {
        var encoder = GetSelectedTag(cmbEncoder);
        cmbPreset.Items.Clear();

        if (encoder != null && EncodeViewModel.EncoderPresets.TryGetValue(encoder, out var presets))
        {
            foreach (var (val, note) in presets)
            {
                // Notes are localization keys shown in parentheses; an empty note adds no suffix.
                var suffix = note != "" ? $" ({Lang.Get(note)})" : "";
                // The first letter is capitalized, so "medium" becomes "Medium". Values starting
                // with 'p' are fully uppercased, so "p4" becomes "P4".
                var label = char.ToUpper(val[0]) + val[1..];
                if (val[0] == 'p') label = val.ToUpper(); // p1-p7
                cmbPreset.Items.Add(new ComboBoxItem { Content = label + suffix, Tag = val });
            }
        }

        if (cmbPreset.Items.Count > 0)
        {
            var recommendedIdx = encoder != null ? EncodeViewModel.RecommendedPresetIndex(encoder) : 0;
            // The recommended index is clamped to the list: an index of 5 with three presets
            // selects index 2.
            cmbPreset.SelectedIndex = Math.Min(recommendedIdx, cmbPreset.Items.Count - 1);
        }
    }

    /// <summary>
    /// Auto-select codec based on detected input video codec.
    /// </summary>
    private void AutoSelectCodec()
    {
        if (_vm?.MediaInfo == null) return;
        // The source name is lowercased, so it only matches SourceCodecs entries written in
        // lowercase. The first codec that lists the source wins.
        var source = _vm.MediaInfo.VideoCodec.ToLowerInvariant();

        for (int i = 0; i < EncodeViewModel.Codecs.Length; i++)
        {
            if (Array.Exists(EncodeViewModel.Codecs[i].SourceCodecs, n => n == source))
            {
                cmbCodec.SelectedIndex = i;
                return;
            }
        }

        // Prefer h265 over h264 when source unknown
        for (int i = 0; i < EncodeViewModel.Codecs.Length; i++)
        {
            if (EncodeViewModel.Codecs[i].Id == "hevc")
            {
                cmbCodec.SelectedIndex = i;
                return;
            }
        }

        cmbCodec.SelectedIndex = 0;
    }

    /// <summary>Sync all UI selections to ViewModel.</summary>
    private void SyncSelections()
    {
        // Every selection is rewritten each time, not only the one that changed. A combo with
        // nothing selected, or with a non-string tag, yields null.
        if (_vm == null) return;
        _vm.SelectedCodecId = GetSelectedTag(cmbCodec);
        _vm.SelectedEncoder = GetSelectedTag(cmbEncoder);
        _vm.SelectedPreset = GetSelectedTag(cmbPreset);
        _vm.SelectedResolution = GetSelectedTag(cmbResolution);
        _vm.SelectedFrameRate = GetSelectedTag(cmbFrameRate);
        _vm.SelectedThreads = GetSelectedTag(cmbThreads);
        _vm.SelectedAudioCodec = GetSelectedTag(cmbAudioCodec);
        _vm.SelectedAudioBitrate = GetSelectedTag(cmbAudioBitrate);
        _vm.SelectedSampleRate = GetSelectedTag(cmbSampleRate);
        _vm.SelectedBitDepth = GetSelectedTag(cmbBitDepth);
    }

    private static string? GetSelectedTag(ComboBox cmb) =>
        (cmb.SelectedItem as ComboBoxItem)?.Tag as string;

    // ---------- Event Handlers ----------

    private void CmbCodec_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The encoder list is rebuilt before syncing, so the view model receives an encoder
        // belonging to the new codec; the encoder handler below uses the same order for presets.
        PopulateEncoders();
        SyncSelections();
    }

    private void CmbEncoder_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PopulatePresets();
        SyncSelections();
    }

    private void CmbAudioCodec_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAudioParamsVisibility();
        SyncSelections();
    }

    /// <summary>
    /// Show/hide audio-specific parameters (sample rate, bit depth, audio bitrate)
    /// based on whether Copy or Lossless is selected.
    /// </summary>
    private void UpdateAudioParamsVisibility()
    {
        var tag = GetSelectedTag(cmbAudioCodec);
        if (tag == null) return;
        // Lossless is decided by the re-encode option for the source audio codec, not by the
        // selected tag. Without a MediaInfo, any non-copy choice counts as lossy.
        var isCopy = tag == "copy";
        var isLossless = !isCopy && _vm?.MediaInfo != null &&
            EncodeViewModel.GetAudioReencodeOption(_vm.MediaInfo.AudioCodec).IsLossless;
        var isLossy = !isCopy && !isLossless;

        lblSampleRate.Visibility = isCopy ? Visibility.Collapsed : Visibility.Visible;
        cmbSampleRate.Visibility = isCopy ? Visibility.Collapsed : Visibility.Visible;
        lblBitDepth.Visibility = isLossless ? Visibility.Visible : Visibility.Collapsed;
        cmbBitDepth.Visibility = isLossless ? Visibility.Visible : Visibility.Collapsed;

        // Audio Bitrate only shown for lossy encoders
        lblAudioBitrate.Visibility = isLossy ? Visibility.Visible : Visibility.Collapsed;
        cmbAudioBitrate.Visibility = isLossy ? Visibility.Visible : Visibility.Collapsed;

        txtAudioMode.Text = isCopy ? Lang.Get("AudioModeCopy")
            : isLossless ? Lang.Get("AudioModeLossless")
            : Lang.Get("AudioModeLossy");
    }

    private void SliderBitrate_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Each wheel event moves the slider by a fixed 500 whatever the delta size, clamped to its
        // range: 7800 with a maximum of 8000 goes to 8000.
        const double step = 500;
        if (e.Delta > 0)
            sliderBitrate.Value = Math.Min(sliderBitrate.Maximum, sliderBitrate.Value + step);
        else
            sliderBitrate.Value = Math.Max(sliderBitrate.Minimum, sliderBitrate.Value - step);
        // Marking the event handled stops it bubbling further, so an enclosing scroll area does
        // not also scroll.
        e.Handled = true;
    }

    private void SliderBitrate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateBitrateLabel();
        _vm?.UpdateOutputPath();
        SyncSelections();
    }

    private void UpdateBitrateLabel()
    {
        // ValueChanged can fire while the XAML is still loading, before the text block exists,
        // hence the null check. The value is truncated, so 2499.7 shows "2499 kbps".
        if (txtBitrateValue != null)
            txtBitrateValue.Text = $"{(int)sliderBitrate.Value} kbps";
    }

    // ---------- Drag & Drop ----------

    private void OnDragOver(object sender, DragEventArgs e) => FileDrop.OnDragOver(e);

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (_vm == null) return;
        // Only a single file that passes FFmpegService.IsVideoFile is taken; FileDrop warns about
        // anything else.
        if (FileDrop.TakeSingleFile(sender, e, Services.FFmpegService.IsVideoFile) is { } file)
            _vm.InputFilePath = file;
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Lang.Get("VideoFilter"),
            Title = Lang.Get("VideoFilterTitle"),
        };
        if (dlg.ShowDialog() == true && _vm != null)
            _vm.InputFilePath = dlg.FileName;
    }

    private void BtnOutputBrowse_Click(object sender, RoutedEventArgs e)
    {
        // Only the current output file name, without its folder, is prefilled; an unset path gives
        // an empty name.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Lang.Get("OutputFilter"),
            Title = Lang.Get("OutputFilterTitle"),
            FileName = System.IO.Path.GetFileName(_vm?.OutputFilePath ?? ""),
        };
        if (dlg.ShowDialog() == true && _vm != null)
            _vm.OutputFilePath = dlg.FileName;
    }
}
