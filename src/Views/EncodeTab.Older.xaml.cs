/*
 * Drives the encode settings panel: it fills the option combo boxes from static tables on
 * EncodeViewModel, reacts to the view model's MediaInfo and LogText changes, and copies each
 * combo's selected Tag string back into the view model through SyncSelections. Choices cascade: a
 * codec change rebuilds the encoder list, an encoder change rebuilds the preset list, and an audio
 * codec change toggles which audio parameter controls are visible. Initialize must be called once
 * after construction; until then _vm is null and most helpers return early. Language changes
 * re-render localized item text and keep the preset selection.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VideoForge.Services;
using VideoForge.ViewModels;

namespace VideoForge.Views;

public partial class EncodeTab : UserControl
{
    /// <summary>
    /// View model supplied by Initialize; it is null before that call, which is why most helpers
    /// check it first.
    /// </summary>
    private EncodeViewModel? _vm;

    public EncodeTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Call once per instance: the combos are filled before the handlers are attached, and each
    /// call adds another pair of event subscriptions.
    /// </summary>
    public void Initialize(EncodeViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitVideoOptions();
        InitAudioOptions();
        UpdateBitrateLabel();

        // When new media info arrives, the info texts are refreshed, a target codec is picked for
        // the source, and the audio codec list is rebuilt for the source audio.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(EncodeViewModel.MediaInfo) && vm.MediaInfo != null)
            {
                txtVideoInfo.Text = vm.MediaInfo.VideoDisplayString();
                txtAudioInfo.Text = vm.MediaInfo.AudioDisplayString();
                AutoSelectCodec();
                UpdateAudioCodecOptions();
            }
            else if (e.PropertyName == nameof(EncodeViewModel.LogText))
            {
                // BeginInvoke queues the update on the control's dispatcher thread whatever thread
                // raised the change; replacing Text resets the selection, so the user's selection
                // start and length are saved and put back.
                Dispatcher.BeginInvoke(() =>
                {
                    var selStart = txtLog.SelectionStart;
                    var selLen = txtLog.SelectionLength;
                    txtLog.Text = vm.LogText;
                    txtLog.SelectionStart = selStart;
                    txtLog.SelectionLength = selLen;
                });
            }
        };

        // Any property change on the language provider re-renders the localized text in this
        // control.
        LangProvider.Instance.PropertyChanged += (_, _) => RefreshLanguage();
    }

    /// <summary>
    /// Re-applies localized strings to items already in the combos; it assumes the "original" entry
    /// comes first in the Resolutions and FrameRates tables, since InitVideoOptions adds items in
    /// table order.
    /// </summary>
    private void RefreshLanguage()
    {
        // Refresh static UI text
        if (cmbResolution.Items.Count > 0 && cmbResolution.Items[0] is ComboBoxItem resItem)
            resItem.Content = Lang.Get("Original");
        if (cmbFrameRate.Items.Count > 0 && cmbFrameRate.Items[0] is ComboBoxItem fpsItem)
            fpsItem.Content = Lang.Get("Original");

        // Refresh preset names — re-populating re-creates them with Lang.Get; the user's preset
        // is selected again (same encoder, same list)
        var presetIndex = cmbPreset.SelectedIndex;
        // PopulatePresets selects the recommended preset, so the index saved before it is restored
        // afterwards to keep the user's choice; an index of -1 leaves nothing selected.
        PopulatePresets();
        cmbPreset.SelectedIndex = presetIndex;

        // Refresh audio params visibility (uses Lang.Get for mode text)
        UpdateAudioParamsVisibility();

        // Refresh info texts from MediaInfo
        if (_vm?.MediaInfo != null)
        {
            txtVideoInfo.Text = _vm.MediaInfo.VideoDisplayString();
            txtAudioInfo.Text = _vm.MediaInfo.AudioDisplayString();
        }

        // Refresh status text
        if (_vm != null && _vm.AvailableEncoders.Count > 0)
        {
            // The status shows the total encoder count over all codecs, e.g. three h264 and two
            // hevc encoders give 5.
            int total = 0;
            foreach (var codecList in _vm.AvailableEncoders.Values) total += codecList.Count;
            _vm.StatusText = Lang.Get("EncodersDetected", total);
        }
    }

    /// <summary>
    /// Each item's Tag carries the value later passed to the view model, and its Content the label
    /// shown to the user.
    /// </summary>
    private void InitVideoOptions()
    {
        // Codecs
        foreach (var (id, name, _) in EncodeViewModel.Codecs)
            cmbCodec.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        cmbCodec.SelectedIndex = 0;

        // Resolutions
        foreach (var (value, label) in EncodeViewModel.Resolutions)
            cmbResolution.Items.Add(new ComboBoxItem
            {
                Content = value == "original" ? Lang.Get("Original") : label,
                Tag = value,
            });
        cmbResolution.SelectedIndex = 0;

        // Frame rates
        foreach (var (value, label) in EncodeViewModel.FrameRates)
            cmbFrameRate.Items.Add(new ComboBoxItem
            {
                Content = value == "original" ? Lang.Get("Original") : label,
                Tag = value,
            });
        cmbFrameRate.SelectedIndex = 0;

        // Threads
        for (int i = EncodeViewModel.MaxThreads; i >= 1; i--)
            cmbThreads.Items.Add(new ComboBoxItem
            {
                Content = i == EncodeViewModel.MaxThreads ? $"{i} (Max)" : $"{i}",
                Tag = i.ToString(),
            });
        // Threads are listed from MaxThreads down to 1, so index 0 selects the maximum, e.g. with
        // 8 the list reads "8 (Max)", 7 and so on down to 1.
        cmbThreads.SelectedIndex = 0;
    }

    /// <summary>
    /// The audio codec list starts with only Copy; the re-encode choice depends on the source audio
    /// codec and is added later by UpdateAudioCodecOptions.
    /// </summary>
    private void InitAudioOptions()
    {
        // Audio codecs — populated based on input (see UpdateAudioCodecOptions)
        var copyItem = new ComboBoxItem { Content = "Copy", Tag = "copy" };
        cmbAudioCodec.Items.Add(copyItem);
        cmbAudioCodec.SelectedIndex = 0;

        // Audio bitrates (lossy)
        foreach (var br in EncodeViewModel.AudioBitrates)
            cmbAudioBitrate.Items.Add(new ComboBoxItem { Content = $"{br} kbps", Tag = br });
        // Index 1 picks the second AudioBitrates entry as the default until source values are
        // applied.
        cmbAudioBitrate.SelectedIndex = 1;

        // Sample rates (lossless)
        foreach (var sr in EncodeViewModel.SampleRates)
            cmbSampleRate.Items.Add(new ComboBoxItem { Content = $"{sr} Hz", Tag = sr });
        cmbSampleRate.SelectedIndex = 1;

        // Bit depths (lossless)
        foreach (var (value, label) in EncodeViewModel.BitDepths)
            cmbBitDepth.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        cmbBitDepth.SelectedIndex = 0;

        // Called last so visibility reflects the Copy selection made above, which leaves all lossy
        // and lossless parameters hidden.
        UpdateAudioParamsVisibility();
    }

    /// <summary>
    /// Rebuilds the list as Copy plus the single re-encode codec that GetAudioReencodeOption
    /// returns for the source audio codec, then presets bitrate and sample rate to the source
    /// values when those appear in the lists.
    /// </summary>
    private void UpdateAudioCodecOptions()
    {
        if (_vm?.MediaInfo == null) return;

        // Saved before Clear, which empties the selection.
        var currentSelection = GetSelectedTag(cmbAudioCodec);

        cmbAudioCodec.Items.Clear();

        var copyItem = new ComboBoxItem { Content = "Copy", Tag = "copy" };
        cmbAudioCodec.Items.Add(copyItem);

        var (reencodeCodec, reencodeName, _) = EncodeViewModel.GetAudioReencodeOption(_vm.MediaInfo.AudioCodec);
        var reencodeItem = new ComboBoxItem
        {
            Content = $"{reencodeName} (Re-encode)", Tag = reencodeCodec
        };
        cmbAudioCodec.Items.Add(reencodeItem);

        // Copy is the default; a previous re-encode choice is kept only if its tag matches the new
        // re-encode entry, e.g. a saved tag for a different re-encode codec falls back to Copy.
        cmbAudioCodec.SelectedIndex = 0; // Copy

        // Restore previous selection if still valid
        if (currentSelection != null && currentSelection != "copy")
        {
            for (int i = 0; i < cmbAudioCodec.Items.Count; i++)
            {
                if ((cmbAudioCodec.Items[i] as ComboBoxItem)?.Tag as string == currentSelection)
                {
                    cmbAudioCodec.SelectedIndex = i;
                    break;
                }
            }
        }

        // Auto-fill audio params from source
        if (_vm.MediaInfo.AudioBitrate > 0)
        {
            // Dividing by 1000 turns the source bit rate into the kbps tag form, e.g. 192000
            // becomes "192"; if no tag matches, the earlier selection stays.
            var srcKbps = (_vm.MediaInfo.AudioBitrate / 1000).ToString();
            for (int i = 0; i < cmbAudioBitrate.Items.Count; i++)
            {
                if ((cmbAudioBitrate.Items[i] as ComboBoxItem)?.Tag as string == srcKbps)
                { cmbAudioBitrate.SelectedIndex = i; break; }
            }
        }
        if (_vm.MediaInfo.SampleRate > 0)
        {
            // The sample rate is matched as exact text, e.g. 48000 selects the "48000" tag; if
            // nothing matches, the default stays.
            var srcSr = _vm.MediaInfo.SampleRate.ToString();
            for (int i = 0; i < cmbSampleRate.Items.Count; i++)
            {
                if ((cmbSampleRate.Items[i] as ComboBoxItem)?.Tag as string == srcSr)
                { cmbSampleRate.SelectedIndex = i; break; }
            }
        }
    }

    /// <summary>
    /// Falls back to h264 when no codec is selected; a codec with no detected encoders leaves the
    /// list empty with nothing selected.
    /// </summary>
    public void PopulateEncoders()
    {
        if (_vm == null) return;
        var codecId = GetSelectedTag(cmbCodec) ?? "h264";

        cmbEncoder.Items.Clear();
        if (_vm.AvailableEncoders.TryGetValue(codecId, out var encoders))
        {
            foreach (var (value, label) in encoders)
                cmbEncoder.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }

        if (cmbEncoder.Items.Count > 0)
            cmbEncoder.SelectedIndex = 0;
    }

    private void PopulatePresets()
    {
        var encoderKey = GetSelectedTag(cmbEncoder);
        cmbPreset.Items.Clear();

        if (encoderKey != null && EncodeViewModel.EncoderPresets.TryGetValue(encoderKey, out var presets))
        {
            foreach (var (value, descKey) in presets)
            {
                var desc = descKey != "" ? " (" + Lang.Get(descKey) + ")" : "";
                // Values starting with 'p' are fully uppercased, e.g. "p4" becomes "P4"; others
                // get only a capital first letter, e.g. "medium" becomes "Medium", and a non-empty
                // descKey adds a localized note in parentheses.
                var displayName = value[0] == 'p'
                    ? value.ToUpper()
                    : char.ToUpper(value[0]) + value.Substring(1);
                cmbPreset.Items.Add(new ComboBoxItem
                {
                    Content = displayName + desc,
                    Tag = value,
                });
            }
        }

        if (cmbPreset.Items.Count > 0)
        {
            var recIdx = encoderKey != null
                ? EncodeViewModel.RecommendedPresetIndex(encoderKey)
                : 0;
            // The index is clamped so a recommended index past the end selects the last preset,
            // e.g. recommended 5 with three presets gives index 2.
            cmbPreset.SelectedIndex = Math.Min(recIdx, cmbPreset.Items.Count - 1);
        }
    }

    /// <summary>
    /// Selects the codec whose SourceCodecs list the source codec name. Falls back to "hevc", then
    /// to the first entry.
    /// </summary>
    private void AutoSelectCodec()
    {
        if (_vm?.MediaInfo == null) return;

        // Only the source name is lowercased; each SourceCodecs entry is compared with it exactly.
        var sourceCodec = _vm.MediaInfo.VideoCodec.ToLowerInvariant();

        for (int i = 0; i < EncodeViewModel.Codecs.Length; i++)
        {
            if (Array.Exists(EncodeViewModel.Codecs[i].SourceCodecs, n => n == sourceCodec))
            {
                // The first codec in table order whose SourceCodecs holds the name wins; setting
                // the index that is already selected raises no selection change.
                cmbCodec.SelectedIndex = i;
                return;
            }
        }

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

    // ─── Selection Sync ───

    private void SyncSelections()
    {
        // A combo with no selection writes null into its view model property.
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

    /// <summary>
    /// Returns null when nothing is selected or when the Tag is not a string.
    /// </summary>
    private static string? GetSelectedTag(ComboBox cmb)
    {
        return (cmb.SelectedItem as ComboBoxItem)?.Tag as string;
    }

    // ─── Event Handlers ───

    private void CmbCodec_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Encoders are rebuilt first so the sync below reads the new encoder selection.
        PopulateEncoders();
        SyncSelections();
    }

    private void CmbEncoder_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Presets are rebuilt for the new encoder before syncing.
        PopulatePresets();
        SyncSelections();
    }

    private void CmbAudioCodec_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAudioParamsVisibility();
        SyncSelections();
    }

    /// <summary>
    /// Copy hides every parameter; a lossless re-encode shows sample rate and bit depth; anything
    /// else, including the case with no media info yet, counts as lossy and shows sample rate and
    /// bitrate.
    /// </summary>
    private void UpdateAudioParamsVisibility()
    {
        var codec = GetSelectedTag(cmbAudioCodec);
        // The selection is null while the list is cleared and refilled, and visibility is then
        // left unchanged.
        if (codec == null) return;

        bool isCopy = codec == "copy";
        bool isLossless = !isCopy && _vm?.MediaInfo != null
            && EncodeViewModel.GetAudioReencodeOption(_vm.MediaInfo.AudioCodec).IsLossless;
        bool isLossy = !isCopy && !isLossless;

        lblSampleRate.Visibility = isCopy ? Visibility.Collapsed : Visibility.Visible;
        cmbSampleRate.Visibility = isCopy ? Visibility.Collapsed : Visibility.Visible;
        lblBitDepth.Visibility = isLossless ? Visibility.Visible : Visibility.Collapsed;
        cmbBitDepth.Visibility = isLossless ? Visibility.Visible : Visibility.Collapsed;
        lblAudioBitrate.Visibility = isLossy ? Visibility.Visible : Visibility.Collapsed;
        cmbAudioBitrate.Visibility = isLossy ? Visibility.Visible : Visibility.Collapsed;

        if (isCopy) txtAudioMode.Text = Lang.Get("AudioModeCopy");
        else if (isLossless) txtAudioMode.Text = Lang.Get("AudioModeLossless");
        else txtAudioMode.Text = Lang.Get("AudioModeLossy");
    }

    private void SliderBitrate_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Each wheel event moves one fixed 500 kbps step whatever the Delta size, clamped to the
        // slider range; marking the event handled keeps the wheel from scrolling the surrounding
        // view.
        var step = 500.0;
        if (e.Delta > 0)
            sliderBitrate.Value = Math.Min(sliderBitrate.Maximum, sliderBitrate.Value + step);
        else
            sliderBitrate.Value = Math.Max(sliderBitrate.Minimum, sliderBitrate.Value - step);
        e.Handled = true;
    }

    private void SliderBitrate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateBitrateLabel();
        // The view model's output path is refreshed on each bitrate change.
        _vm?.UpdateOutputPath();
        SyncSelections();
    }

    private void UpdateBitrateLabel()
    {
        // The text block can be null if the slider reports a value while the XAML is still being
        // loaded.
        if (txtBitrateValue == null) return;
        var kbps = (int)sliderBitrate.Value;
        txtBitrateValue.Text = $"{kbps} kbps";
    }

    // ─── Drag & Drop ───

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Only a single file the service accepts as video gets the copy cursor; anything else
            // shows no-drop.
            if (files.Length == 1 && FFmpegService.IsVideoFile(files[0]))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }
        }
        e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (_vm == null) return;

        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // A drop of several files is ignored without a message; a single non-video file gets a
            // warning.
            if (files.Length == 1)
            {
                if (FFmpegService.IsVideoFile(files[0]))
                    _vm.InputFilePath = files[0];
                else
                    MessageBox.Show(Lang.Get("UnsupportedFormat"), "VideoForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        e.Handled = true;
    }

    // ─── File Browse ───

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = Lang.Get("VideoFilter"),
            Title = Lang.Get("VideoFilterTitle"),
        };
        if (dlg.ShowDialog() == true && _vm != null)
            _vm.InputFilePath = dlg.FileName;
    }

    private void BtnOutputBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = Lang.Get("OutputFilter"),
            Title = Lang.Get("OutputFilterTitle"),
            FileName = System.IO.Path.GetFileName(_vm?.OutputFilePath ?? ""),
        };
        if (dlg.ShowDialog() == true && _vm != null)
            _vm.OutputFilePath = dlg.FileName;
    }
}
