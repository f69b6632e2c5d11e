/*
 * Code-behind for the mux tab. It turns drops and dialog picks into assignments on the
 * MuxViewModel set by Initialize. Each drop target accepts one file checked by its own predicate:
 * video or audio. The view models' change handlers do everything after that.
 */
using VideoForge.Services;
using VideoForge.ViewModels;

namespace VideoForge.Views
{
    public partial class MuxTab : UserControl
    {
        public MuxTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A plain cast that returns null before Initialize, so every handler needs Initialize to
        /// have run first.
        /// </summary>
        private MuxViewModel VM => (MuxViewModel)DataContext;

        public void Initialize(MuxViewModel vm)
        {
            DataContext = vm;
        }

        private void OnDragOver(object sender, DragEventArgs e) => FileDrop.OnDragOver(e);

        private void OnVideoDrop(object sender, DragEventArgs e)
        {
            // Null means the drop was refused, and the current path is kept.
            var path = FileDrop.TakeSingleFile(sender, e, FFmpegService.IsVideoFile);
            if (path != null)
                VM.VideoFilePath = path;
        }

        private void OnAudioDrop(object sender, DragEventArgs e)
        {
            var path = FileDrop.TakeSingleFile(sender, e, FFmpegService.IsAudioFile);
            if (path != null)
                VM.AudioFilePath = path;
        }

        private void BtnBrowseVideo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Lang.Get("VideoFilter"),
                Title = Lang.Get("VideoFilterTitle")
            };
            if (dlg.ShowDialog() == true)
                VM.VideoFilePath = dlg.FileName;
        }

        private void BtnBrowseAudio_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Lang.Get("MuxAudioFilter"),
                Title = Lang.Get("MuxAudioFilterTitle")
            };
            if (dlg.ShowDialog() == true)
                VM.AudioFilePath = dlg.FileName;
        }

        private void BtnOutputBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Lang.Get("OutputFilter"),
                Title = Lang.Get("OutputFilterTitle"),
                FileName = System.IO.Path.GetFileName(VM.OutputFilePath ?? "")
            };
            // A later change of the video or the format replaces this chosen path.
            if (dlg.ShowDialog() == true)
                VM.OutputFilePath = dlg.FileName;
        }
    }
}
