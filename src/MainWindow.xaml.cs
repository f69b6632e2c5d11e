/*
 * Hosts the main tabs and menus. The constructor applies the saved language and window size,
 * builds MainViewModel and gives each tab its child view model, then checks FFmpeg once the window
 * has loaded. Files opened from the menu are routed by the selected tab index. The FFmpeg and
 * player path menus use dialogs, and an FFmpeg folder is stored only after it has been checked.
 * Closing while any tab is processing is cancelled, the jobs are stopped asynchronously, and Close
 * is called again once nothing runs; _stopJobsConfirmed and _stoppingJobs carry that state between
 * the two Closing passes.
 */
using Microsoft.Win32;
using VideoForge.Services;
using VideoForge.ViewModels;

namespace VideoForge
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm;

        /// <summary>
        /// Set only by the delete-settings handler after it has already asked about running jobs,
        /// so the following Close skips a second confirmation.
        /// </summary>
        private bool _stopJobsConfirmed;
        /// <summary>
        /// True from the moment the stop loop is queued; any further close request during the wait
        /// is cancelled without queuing another loop.
        /// </summary>
        private bool _stoppingJobs;

        public MainWindow()
        {
            var settings = AppSettings.Load();
            // Applied before InitializeComponent so anything the markup looks up while it is built
            // already sees the saved language.
            Lang.SetLanguage(settings.Language);
            InitializeComponent();
            // With a saved placement, Manual startup lets OnSourceInitialized position the window;
            // otherwise only the default size is clamped to the screen.
            if (WindowPlacement.HasSaved(settings))
                WindowStartupLocation = WindowStartupLocation.Manual;
            else
                FitDefaultSizeToWorkArea();
            // A missing or unreadable icon is ignored and the window keeps its default icon.
            try
            {
                var iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "app.ico");
                if (File.Exists(iconPath))
                    Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));
            }
            catch { /* no icon */ }

            _vm = new MainViewModel();
            DataContext = _vm;

            // Tabs that expose Initialize get their view model through it so they can also hook
            // its events; the others only need a DataContext.
            mergeTab.DataContext = _vm.Merge;
            extractTab.Initialize(_vm.Extract);
            volumeTab.DataContext = _vm.Volume;
            encodeTab.Initialize(_vm.Encode);
            chapterTab.DataContext = _vm.Chapter;
            demuxTab.Initialize(_vm.Demux);
            muxTab.Initialize(_vm.Mux);

            ApplyLanguageCheck(settings.Language);

            // Detect FFmpeg after the window is visible.
            Loaded += async (_, _) => await CheckFfmpegAndDetectEncodersAsync();
        }

        /// <summary>
        /// Verifies FFmpeg runs (PATH or the default bin folder). If it is missing,
        /// offers to let the user point to the folder containing ffmpeg.exe, then
        /// detects the available hardware encoders.
        /// </summary>
        private async Task CheckFfmpegAndDetectEncodersAsync()
        {
            // The prompt appears only when FFmpeg is not available; encoders are re-detected
            // whichever way the user answers, including after a cancelled browse.
            if (!await _vm.FFmpeg.IsAvailableAsync()
                && MessageBox.Show(Lang.Get("FfmpegNotFoundMessage", _vm.FfmpegLocationText),
                       Lang.Get("FfmpegNotFoundTitle"),
                       MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                await BrowseFfmpegFolderAsync();

            await RedetectEncodersAsync();
        }

        private async Task RedetectEncodersAsync()
        {
            // The encode tab's list is rebuilt only when detection returns true.
            if (await _vm.Encode.DetectEncodersAsync())
                encodeTab.PopulateEncoders();
        }

        /// <summary>
        /// Shows a folder picker repeatedly until the chosen folder holds a working
        /// ffmpeg.exe (with a warning on each miss) or the user cancels.
        /// Returns true when a valid folder was selected.
        /// </summary>
        private async Task<bool> BrowseFfmpegFolderAsync()
        {
            while (true)
            {
                var dialog = new OpenFolderDialog { Title = Lang.Get("FfmpegPathTitle") };
                // Starts the picker in the current FFmpeg folder when one is set.
                if (_vm.FFmpeg.FfmpegDirectory is { } dir)
                    dialog.InitialDirectory = dir;
                if (dialog.ShowDialog() != true) return false;

                // The folder is stored only after FFmpeg runs from it, so a bad pick never
                // replaces a working path.
                if (await _vm.FFmpeg.IsAvailableAsync(dialog.FolderName))
                {
                    _vm.SetFfmpegPath(dialog.FolderName);
                    return true;
                }
                MessageBox.Show(Lang.Get("FfmpegFolderInvalid", dialog.FolderName), Lang.Get("FfmpegPathTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ─── Menu handlers ───

        private void MnuOpen_Click(object sender, RoutedEventArgs e) => OpenFile();

        // Bound to the window's Open command.
        private void MnuOpen_Executed(object sender, ExecutedRoutedEventArgs e) => OpenFile();

        private void OpenFile()
        {
            var dlg = new OpenFileDialog
            {
                Filter = Lang.Get("VideoFilter"),
                Title = Lang.Get("VideoFilterTitle")
            };
            if (dlg.ShowDialog() == true)
                SendFileToActiveTab(dlg.FileName);
        }

        /// <summary>
        /// Routes an opened file to the currently active tab:
        /// Merge gets it queued, the other tabs take it as their input file.
        /// </summary>
        private void SendFileToActiveTab(string filePath)
        {
            // The indices follow the order of tabMain's tabs, so reordering the tabs in the markup
            // means renumbering these cases; any other index leaves the file unused.
            switch (tabMain.SelectedIndex)
            {
                case 0: // Merge
                    // AddFilesCommand takes an array, so the single path is wrapped, e.g. new[] {
                    // "a.mp4" }.
                    _vm.Merge.AddFilesCommand.Execute(new[] { filePath });
                    break;
                case 1: // Extract
                    _vm.Extract.InputFilePath = filePath;
                    break;
                case 2: // Volume
                    _vm.Volume.InputFilePath = filePath;
                    break;
                case 3: // Encode
                    _vm.Encode.InputFilePath = filePath;
                    break;
                case 4: // Chapter
                    _vm.Chapter.InputFilePath = filePath;
                    break;
                case 5: // DEMUX
                    _vm.Demux.InputFilePath = filePath;
                    break;
                case 6: // MUX — decide by type: audio file → audio, otherwise → video
                    if (FFmpegService.IsAudioFile(filePath))
                        _vm.Mux.AudioFilePath = filePath;
                    else
                        _vm.Mux.VideoFilePath = filePath;
                    break;
            }
        }

        private void TabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // e.Source also fires for selection changes within inner tabs (e.g. the
            // MUX video/audio source tabs) — only the main TabControl should switch tabs.
            if (e.Source != tabMain) return;
            // Track the active tab.
            _vm.ActiveTabIndex = tabMain.SelectedIndex;
            // Clearing status and progress keeps the previous tab's result from showing on the
            // newly selected one.
            _vm.StatusText = "";
            _vm.ProgressValue = 0;
        }

        /// <summary>
        /// On the first run (no saved position), shrink the default size to the
        /// work area if it doesn't fit the primary screen; otherwise keep the default.
        /// </summary>
        private void FitDefaultSizeToWorkArea()
        {
            // Example: a default of 1280×800 on a 1366×728 work area becomes 1280×728; a default
            // that already fits is unchanged.
            var wa = SystemParameters.WorkArea;
            Width = Math.Min(Width, wa.Width);
            Height = Math.Min(Height, wa.Height);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Settings are loaded again here rather than kept from the constructor; Restore runs
            // once the window's source has been initialized.
            WindowPlacement.Restore(this, AppSettings.Load());
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // While jobs run, this pass is always cancelled; the real close comes later from
            // StopJobsThenClose.
            if (_vm.IsAnyTabProcessing)
            {
                e.Cancel = true;
                // Either the user confirms now or the delete-settings handler already did; if a
                // stop is already underway the request is only cancelled.
                if (!_stoppingJobs && (_stopJobsConfirmed || ConfirmStopJobs()))
                {
                    _stoppingJobs = true;
                    // Queued on the dispatcher so the stop loop starts after this Closing handler
                    // has returned.
                    Dispatcher.InvokeAsync(StopJobsThenClose);
                }
                return;
            }
            // Placement is saved only if no other Closing handler cancelled the close.
            base.OnClosing(e);
            if (!e.Cancel)
                WindowPlacement.Save(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposed after the window has closed, when no window handler can still reach
            // _vm.MpcBe.
            _vm.MpcBe.Dispose();
            base.OnClosed(e);
        }

        private bool ConfirmStopJobs() =>
            MessageBox.Show(Lang.Get("StopAndExitMessage"), "VideoForge",
                   MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

        private async void StopJobsThenClose()
        {
            // Disabling the window blocks input, so no new job can be started from the UI during
            // the wait.
            IsEnabled = false;
            // Cancel and await until nothing is running — also covers a job started
            // while the first cancel was waiting on ffmpeg to exit.
            do
            {
                await _vm.CancelAllTabsAsync();
            } while (_vm.IsAnyTabProcessing);
            // Re-enters OnClosing with nothing processing, so this time the window closes and its
            // placement is saved.
            Close();
        }

        private void MnuExit_Click(object sender, RoutedEventArgs e) => Close();

        // ─── Language ───

        private void SwitchLanguage(string lang)
        {
            Lang.SetLanguage(lang);
            ApplyLanguageCheck(lang);
            // Persisted so the next start applies it in the constructor.
            AppSettings.Update(s => s.Language = lang);
        }

        private void ApplyLanguageCheck(string lang)
        {
            // Any code other than "en" or "ja" leaves both items unchecked.
            mnuLangEn.IsChecked = lang == "en";
            mnuLangJa.IsChecked = lang == "ja";
        }

        private void MnuLangEn_Click(object sender, RoutedEventArgs e) => SwitchLanguage("en");
        private void MnuLangJa_Click(object sender, RoutedEventArgs e) => SwitchLanguage("ja");

        // ─── FFmpeg ───

        private async void MnuFfmpegPath_Click(object sender, RoutedEventArgs e)
        {
            // Yes browses for a folder, No reverts to the default lookup, Cancel changes nothing.
            var choice = MessageBox.Show(Lang.Get("FfmpegPathMessage", _vm.FfmpegLocationText),
                Lang.Get("FfmpegPathTitle"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Yes)
            {
                if (!await BrowseFfmpegFolderAsync())
                    return;
            }
            else if (choice == MessageBoxResult.No)
            {
                // The default lookup is tested first, so the stored folder is cleared only when
                // FFmpeg actually runs without it.
                if (!await _vm.FFmpeg.IsAvailableAsync(null))
                {
                    MessageBox.Show(Lang.Get("FfmpegNotOnPath"), Lang.Get("FfmpegPathTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A null path replaces the custom folder with the default lookup.
                _vm.SetFfmpegPath(null);
            }
            else
                return;

            // Reached only after the path has changed, so encoders are detected against the new
            // FFmpeg.
            await RedetectEncodersAsync();
        }

        // ─── Settings ───

        private void MnuSettings_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            mnuDeleteSettings.IsEnabled = UserDataPaths.CanDeletePerUserFolder;
            // The FFmpeg path can't be changed while any tab is processing.
            mnuFfmpegPath.IsEnabled = !_vm.IsAnyTabProcessing;
        }

        private void MnuDeleteSettings_Click(object sender, RoutedEventArgs e)
        {
            // With jobs running the user must first agree to stop them; declining leaves
            // everything untouched.
            if (_vm.IsAnyTabProcessing && !ConfirmStopJobs())
                return;

            if (MessageBox.Show(Lang.Get("DeleteSettingsMessage", UserDataPaths.PerUserFolder),
                    Lang.Get("DeleteSettingsTitle"), MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            try
            {
                // A failure is reported, but the window still closes afterwards.
                UserDataPaths.DeletePerUserFolder();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Lang.Get("DeleteSettingsFailed", UserDataPaths.PerUserFolder, ex.Message),
                    Lang.Get("DeleteSettingsTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Marks the stop as agreed so OnClosing goes straight to stopping jobs without asking
            // again.
            _stopJobsConfirmed = true;
            Close();
        }

        private void MnuMpcBePath_Click(object sender, RoutedEventArgs e)
        {
            string current = _vm.MpcBeLocationText;
            var choice = MessageBox.Show(Lang.Get("MpcBePathMessage", current),
                Lang.Get("MpcBePathTitle"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Yes)
            {
                // Cancelling the file dialog leaves the current player path unchanged.
                var dlg = new OpenFileDialog
                {
                    Filter = "MPC-BE|mpc-be64.exe;mpc-be.exe|All EXE|*.exe",
                    Title = Lang.Get("MpcBePathTitle")
                };
                if (dlg.ShowDialog() == true)
                    _vm.SetMpcBePath(dlg.FileName);
            }
            else if (choice == MessageBoxResult.No)
            {
                // null clears the custom player path.
                _vm.SetMpcBePath(null);
            }
        }

        private void MnuReadMe_Click(object sender, RoutedEventArgs e) =>
            BrowserLauncher.Open("https://zaltalor.info/software/VideoForge_readme.html");

        private void MnuAbout_Click(object sender, RoutedEventArgs e)
        {
            // Owner ties the modal dialog to this window.
            new Views.AboutDialog { Owner = this }.ShowDialog();
        }
    }
}
