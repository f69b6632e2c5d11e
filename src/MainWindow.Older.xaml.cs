/*
 * Hosts the main window: it applies the saved language before building the UI, creates one
 * MainViewModel and hands each tab its sub-view-model, either by setting DataContext or through
 * the tab's Initialize method. Menu commands are handled here: an opened file goes to whichever
 * tab is selected, and language and tool-path choices update the view model and the saved
 * settings. Closing the window disposes the MpcBe member. Encoder detection waits for the Loaded
 * event, and the encode tab's list is filled only after detection completes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using VideoForge.Services;
using VideoForge.ViewModels;
using VideoForge.Views;

namespace VideoForge
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor; every handler below reaches the tab view models through
        /// it.
        /// </summary>
        private readonly MainViewModel _vm;

        public MainWindow()
        {
            var settings = AppSettings.Load();
            // The saved language is applied before InitializeComponent, so it is already in effect
            // when the XAML content is built.
            Lang.SetLanguage(settings.Language);
            InitializeComponent();

            // A missing icon file, or any exception while loading it, leaves the window's default
            // icon in place.
            try
            {
                var iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "app.ico");
                if (File.Exists(iconPath))
                {
                    Icon = new BitmapImage(new Uri(iconPath));
                }
            }
            catch
            {
            }

            _vm = new MainViewModel();
            DataContext = _vm;
            // Some tabs get their view model as DataContext directly; the others receive it
            // through Initialize, which for DemuxTab also sets DataContext and subscribes to
            // property changes.
            mergeTab.DataContext = _vm.Merge;
            extractTab.Initialize(_vm.Extract);
            volumeTab.DataContext = _vm.Volume;
            encodeTab.Initialize(_vm.Encode);
            chapterTab.DataContext = _vm.Chapter;
            demuxTab.Initialize(_vm.Demux);
            muxTab.Initialize(_vm.Mux);

            ApplyLanguageCheck(settings.Language);

            // Runs after the window is shown; PopulateEncoders is called only once detection has
            // finished, so it sees the detected list.
            Loaded += async (_, _) =>
            {
                await _vm.Encode.DetectEncodersAsync();
                encodeTab.PopulateEncoders();
            };
        }

        private void MnuOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFile();
        }

        private void MnuOpen_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFile();
        }

        /// <summary>
        /// Shared by the menu click and the command binding; a cancelled dialog sends nothing.
        /// </summary>
        private void OpenFile()
        {
            var dialog = new OpenFileDialog
            {
                Filter = Lang.Get("VideoFilter"),
                Title = Lang.Get("VideoFilterTitle")
            };
            if (dialog.ShowDialog() == true)
            {
                SendFileToActiveTab(dialog.FileName);
            }
        }

        private void SendFileToActiveTab(string filePath)
        {
            // Case numbers are tab positions in tabMain, so reordering the tabs means renumbering
            // these; any other index drops the file.
            switch (tabMain.SelectedIndex)
            {
                case 0:
                    // Merge appends the file to its list as a one-element array, while the other
                    // tabs replace their single input path.
                    _vm.Merge.AddFilesCommand.Execute(new[] { filePath });
                    break;
                case 1:
                    _vm.Extract.InputFilePath = filePath;
                    break;
                case 2:
                    _vm.Volume.InputFilePath = filePath;
                    break;
                case 3:
                    _vm.Encode.InputFilePath = filePath;
                    break;
                case 4:
                    _vm.Chapter.InputFilePath = filePath;
                    break;
                case 5:
                    _vm.Demux.InputFilePath = filePath;
                    break;
                case 6:
                    // Mux routes the file by type: audio files fill the audio slot and everything
                    // else fills the video slot.
                    if (FFmpegService.IsAudioFile(filePath))
                        _vm.Mux.AudioFilePath = filePath;
                    else
                        _vm.Mux.VideoFilePath = filePath;
                    break;
            }
        }

        private void TabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the tabs, such as combo
            // boxes; this check ignores those, so only a real tab switch resets the status text
            // and progress.
            if (e.Source == tabMain)
            {
                _vm.ActiveTabIndex = tabMain.SelectedIndex;
                _vm.StatusText = "";
                _vm.ProgressValue = 0;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Releases the MpcBe member before the base close handling runs.
            _vm.MpcBe.Dispose();
            base.OnClosed(e);
        }

        private void MnuExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SwitchLanguage(string lang)
        {
            Lang.SetLanguage(lang);
            ApplyLanguageCheck(lang);
            // Settings are reloaded from storage, so only Language changes and the other saved
            // values are written back as stored.
            var settings = AppSettings.Load();
            settings.Language = lang;
            settings.Save();
        }

        private void ApplyLanguageCheck(string lang)
        {
            // A value other than "en" or "ja" leaves both menu items unchecked.
            mnuLangEn.IsChecked = lang == "en";
            mnuLangJa.IsChecked = lang == "ja";
        }

        private void MnuLangEn_Click(object sender, RoutedEventArgs e)
        {
            SwitchLanguage("en");
        }

        private void MnuLangJa_Click(object sender, RoutedEventArgs e)
        {
            SwitchLanguage("ja");
        }

        private void MnuFfmpegPath_Click(object sender, RoutedEventArgs e)
        {
            // A null directory means no folder is set; the prompt shows it as "system PATH".
            var current = _vm.FFmpeg.FfmpegDirectory ?? "system PATH";
            var result = MessageBox.Show(
                Lang.Get("FfmpegPathMessage", current),
                Lang.Get("FfmpegPathTitle"),
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            // Yes picks a folder, No clears the setting to null, and Cancel or closing the box
            // changes nothing; cancelling the folder picker also keeps the old value.
            if (result == MessageBoxResult.Yes)
            {
                var dialog = new OpenFolderDialog
                {
                    Title = Lang.Get("FfmpegPathTitle")
                };
                if (_vm.FFmpeg.FfmpegDirectory != null)
                {
                    dialog.InitialDirectory = _vm.FFmpeg.FfmpegDirectory;
                }
                if (dialog.ShowDialog() == true)
                {
                    _vm.SetFfmpegPath(dialog.FolderName);
                }
            }
            else if (result == MessageBoxResult.No)
            {
                _vm.SetFfmpegPath(null);
            }
        }

        private void MnuMpcBePath_Click(object sender, RoutedEventArgs e)
        {
            // A null path is shown as "OS file association"; the Yes/No/Cancel handling below
            // matches the FFmpeg menu but picks an executable instead of a folder.
            var current = _vm.MpcBe.MpcBePath ?? "OS file association";
            var result = MessageBox.Show(
                Lang.Get("MpcBePathMessage", current),
                Lang.Get("MpcBePathTitle"),
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "MPC-BE|mpc-be64.exe;mpc-be.exe|All EXE|*.exe",
                    Title = Lang.Get("MpcBePathTitle")
                };
                if (dialog.ShowDialog() == true)
                {
                    _vm.SetMpcBePath(dialog.FileName);
                }
            }
            else if (result == MessageBoxResult.No)
            {
                _vm.SetMpcBePath(null);
            }
        }

        private void MnuReadMe_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the address in the default browser.
            Process.Start(new ProcessStartInfo("https://zaltalor.info/software/VideoForge_readme.html")
            {
                UseShellExecute = true
            });
        }

        private void MnuAbout_Click(object sender, RoutedEventArgs e)
        {
            new AboutDialog { Owner = this }.ShowDialog();
        }
    }
}
