/*
 * Code-behind for the demux tab. It keeps two radio buttons in step with the view model's
 * OutputFormat in both directions and fills the input and output paths from drag and drop or file
 * dialogs. Initialize must run before use, because it sets DataContext and subscribes to
 * OutputFormat changes. The output dialog's filter follows the current format.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VideoForge.Services;
using VideoForge.ViewModels;

namespace VideoForge.Views
{
    public partial class DemuxTab : UserControl
    {
        public DemuxTab()
        {
            InitializeComponent();
        }

        private DemuxViewModel VM => (DemuxViewModel)DataContext;

        public void Initialize(DemuxViewModel vm)
        {
            DataContext = vm;
            // Updates the radios when OutputFormat changes in the view model; the direct call
            // afterwards sets their initial state.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "OutputFormat")
                {
                    ApplyFormatToRadios(vm.OutputFormat);
                }
            };
            ApplyFormatToRadios(vm.OutputFormat);
        }

        private void ApplyFormatToRadios(string fmt)
        {
            // Anything other than "copy" checks the WAV button; for example, "wav" gives isCopy
            // false, so rbCopy is unchecked and rbWav is checked.
            bool isCopy = fmt == "copy";
            // IsChecked is written only when it differs, which avoids raising Checked events that
            // would call OnFormatChanged and set OutputFormat again.
            if (rbCopy.IsChecked != isCopy)
            {
                rbCopy.IsChecked = isCopy;
            }
            if (rbWav.IsChecked != !isCopy)
            {
                rbWav.IsChecked = !isCopy;
            }
        }

        private void OnFormatChanged(object sender, RoutedEventArgs e)
        {
            // Radio events can fire before Initialize assigns the view model; they are ignored
            // then.
            if (DataContext is not DemuxViewModel vm)
            {
                return;
            }
            // The radios write back only the two values "wav" and "copy".
            vm.OutputFormat = rbWav.IsChecked == true ? "wav" : "copy";
        }

        private void OnVideoDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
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

        private void OnVideoDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // As in ChapterTab, several dropped files are ignored and a single non-video file
                // gets a warning.
                if (files.Length == 1)
                {
                    if (FFmpegService.IsVideoFile(files[0]))
                    {
                        VM.InputFilePath = files[0];
                    }
                    else
                    {
                        MessageBox.Show(Lang.Get("UnsupportedFormat"), "VideoForge",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            e.Handled = true;
        }

        private void BtnBrowseVideo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = Lang.Get("VideoFilter"),
                Title = Lang.Get("VideoFilterTitle")
            };
            if (dialog.ShowDialog() == true)
            {
                VM.InputFilePath = dialog.FileName;
            }
        }

        private void BtnOutputBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The filter follows the chosen format: WAV output offers .wav, and copy mode offers
            // the listed audio extensions.
            var filter = VM.OutputFormat == "wav"
                ? "WAV|*.wav|All Files|*.*"
                : "Audio|*.m4a;*.mp3;*.opus;*.ogg;*.flac;*.ac3;*.eac3;*.mka;*.wav|All Files|*.*";
            var dialog = new SaveFileDialog
            {
                Filter = filter,
                Title = Lang.Get("OutputFilterTitle"),
                FileName = Path.GetFileName(VM.OutputFilePath ?? "")
            };
            if (dialog.ShowDialog() == true)
            {
                VM.OutputFilePath = dialog.FileName;
            }
        }
    }
}
