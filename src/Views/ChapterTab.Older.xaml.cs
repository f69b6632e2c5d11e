/*
 * Code-behind for the chapter tab. It accepts a single video through drag and drop or a browse
 * dialog and writes it to the view model's InputFilePath. It also wraps chapter text loading,
 * saving and removal in file dialogs or a confirmation prompt before awaiting the view-model
 * methods. The view model arrives as DataContext, which the main window sets.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VideoForge.Services;
using VideoForge.ViewModels;

namespace VideoForge.Views
{
    public partial class ChapterTab : UserControl
    {
        public ChapterTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast runs on every use, so a DataContext of another type throws here; the handlers
        /// assume MainWindow has already assigned it.
        /// </summary>
        private ChapterViewModel VM => (ChapterViewModel)DataContext;

        private void OnDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only a single file that passes the video check shows the copy cursor; anything
                // else, including several files at once, shows no-drop.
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
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Several dropped files are ignored without a message; only a single non-video
                // file triggers the warning.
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
            // Marked handled in every case, so parent elements don't also process the drop.
            e.Handled = true;
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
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

        private async void BtnLoadTxt_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Text Files|*.txt|All Files|*.*",
                Title = "Load Chapters"
            };
            if (dialog.ShowDialog() == true)
            {
                // The view model reads the chosen text file; a cancelled dialog loads nothing.
                await VM.LoadChaptersFromTxt(dialog.FileName);
            }
        }

        private async void BtnRemoveFromFile_Click(object sender, RoutedEventArgs e)
        {
            // The removal command runs only after the user answers Yes; No leaves the file
            // untouched.
            if (MessageBox.Show(Lang.Get("RemoveChaptersConfirm"), Lang.Get("RemoveChaptersConfirmTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                await VM.RemoveFromFileCommand.ExecuteAsync(null);
            }
        }

        private async void BtnSaveTxt_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Text Files|*.txt|All Files|*.*",
                Title = "Save Chapters",
                FileName = "chapters.txt"
            };
            if (dialog.ShowDialog() == true)
            {
                // Chapters are written only when the user confirms a target path, which defaults
                // to chapters.txt.
                await VM.SaveChaptersToTxt(dialog.FileName);
            }
        }
    }
}
