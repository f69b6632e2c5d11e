/*
 * Code-behind for the chapter tab. It sets the input video on ChapterViewModel from a drop or a
 * file dialog. It hands loading and saving chapter text files, and removing chapters from the
 * file, to the view model, and removal runs only after a Yes confirmation.
 */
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
        /// Assumes DataContext is a ChapterViewModel; any other object makes the cast throw.
        /// </summary>
        private ChapterViewModel VM => (ChapterViewModel)DataContext;

        private void OnDragOver(object sender, DragEventArgs e) => FileDrop.OnDragOver(e);

        private void OnDrop(object sender, DragEventArgs e)
        {
            // Only a single file passing FFmpegService.IsVideoFile is accepted; otherwise path is
            // null and the input stays unchanged.
            var path = FileDrop.TakeSingleFile(sender, e, FFmpegService.IsVideoFile);
            if (path != null)
                VM.InputFilePath = path;
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Lang.Get("VideoFilter"),
                Title = Lang.Get("VideoFilterTitle")
            };
            if (dlg.ShowDialog() == true)
                VM.InputFilePath = dlg.FileName;
        }

        private async void BtnLoadTxt_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Text Files|*.txt|All Files|*.*",
                Title = "Load Chapters"
            };
            // Cancelling the dialog loads nothing.
            if (dlg.ShowDialog() == true)
                await VM.LoadChaptersFromTxt(dlg.FileName);
        }

        private async void BtnRemoveFromFile_Click(object sender, RoutedEventArgs e)
        {
            // The removal runs only on Yes; No leaves the file as it is.
            if (MessageBox.Show(Lang.Get("RemoveChaptersConfirm"), Lang.Get("RemoveChaptersConfirmTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                await VM.RemoveFromFileCommand.ExecuteAsync(null);
        }

        private async void BtnSaveTxt_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Text Files|*.txt|All Files|*.*",
                Title = "Save Chapters",
                FileName = "chapters.txt"
            };
            if (dlg.ShowDialog() == true)
                await VM.SaveChaptersToTxt(dlg.FileName);
        }
    }
}
