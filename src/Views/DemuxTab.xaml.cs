/*
 * Code-behind for the demux tab. It sets the input video from a drop or a dialog and keeps the
 * copy and WAV radio buttons in step with the view model's OutputFormat in both directions. It
 * also picks the output dialog's file filter from that format.
 */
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

        /// <summary>
        /// Wires the view model and keeps the two radio buttons in sync with
        /// OutputFormat whenever it changes.
        /// </summary>
        public void Initialize(DemuxViewModel vm)
        {
            DataContext = vm;
            // The handler makes the radios follow changes made in the view model, not only those
            // made by clicking.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DemuxViewModel.OutputFormat))
                    ApplyFormatToRadios(vm.OutputFormat);
            };
            // Syncs once now, since no change event has fired yet for the current value.
            ApplyFormatToRadios(vm.OutputFormat);
        }

        private void ApplyFormatToRadios(string fmt)
        {
            // Any value other than "copy" is shown as WAV.
            bool isCopy = fmt == "copy";
            if (rbCopy.IsChecked != isCopy) rbCopy.IsChecked = isCopy;
            if (rbWav.IsChecked != !isCopy) rbWav.IsChecked = !isCopy;
        }

        private void OnFormatChanged(object sender, RoutedEventArgs e)
        {
            // The type check ignores radio events raised before Initialize has set the view model.
            if (DataContext is DemuxViewModel vm)
                vm.OutputFormat = rbWav.IsChecked == true ? "wav" : "copy";
        }

        private void OnVideoDragOver(object sender, DragEventArgs e) => FileDrop.OnDragOver(e);

        private void OnVideoDrop(object sender, DragEventArgs e)
        {
            var path = FileDrop.TakeSingleFile(sender, e, FFmpegService.IsVideoFile);
            if (path != null)
                VM.InputFilePath = path;
        }

        private void BtnBrowseVideo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Lang.Get("VideoFilter"),
                Title = Lang.Get("VideoFilterTitle")
            };
            if (dlg.ShowDialog() == true)
                VM.InputFilePath = dlg.FileName;
        }

        private void BtnOutputBrowse_Click(object sender, RoutedEventArgs e)
        {
            // "wav" limits the dialog to .wav files; any other format offers the listed audio
            // extensions.
            string filter = VM.OutputFormat == "wav"
                ? "WAV|*.wav|All Files|*.*"
                : "Audio|*.m4a;*.mp3;*.opus;*.ogg;*.flac;*.ac3;*.eac3;*.mka;*.wav|All Files|*.*";
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filter,
                Title = Lang.Get("OutputFilterTitle"),
                FileName = System.IO.Path.GetFileName(VM.OutputFilePath ?? "")
            };
            if (dlg.ShowDialog() == true)
                VM.OutputFilePath = dlg.FileName;
        }
    }
}
