/*
 * Code-behind for the extract panel. It takes its view model through Initialize as the DataContext
 * and shows the source's video and audio descriptions whenever MediaInfo or the language changes.
 * It also routes dropped or browsed files into the view model's input and output paths.
 */
using System.Windows;
using System.Windows.Controls;

namespace VideoForge.Views;

public partial class ExtractTab : UserControl
{
    public ExtractTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Cast from DataContext on each use, so the handlers below work only after Initialize has set
    /// an ExtractViewModel.
    /// </summary>
    private ViewModels.ExtractViewModel VM => (ViewModels.ExtractViewModel)DataContext;

    public void Initialize(ViewModels.ExtractViewModel vm)
    {
        DataContext = vm;

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ViewModels.ExtractViewModel.MediaInfo) && vm.MediaInfo != null)
            {
                txtVideoInfo.Text = vm.MediaInfo.VideoDisplayString();
                // The video line is hidden for sources without a video stream.
                txtVideoInfo.Visibility = vm.MediaInfo.HasVideo ? Visibility.Visible : Visibility.Collapsed;
                txtAudioInfo.Text = vm.MediaInfo.AudioDisplayString();
            }
        };

        // On a language change only the texts are refreshed; the video line's visibility stays as
        // last set.
        LangProvider.Instance.PropertyChanged += (_, __) =>
        {
            if (vm.MediaInfo != null)
            {
                txtVideoInfo.Text = vm.MediaInfo.VideoDisplayString();
                txtAudioInfo.Text = vm.MediaInfo.AudioDisplayString();
            }
        };
    }

    private void OnDragOver(object sender, DragEventArgs e) => FileDrop.OnDragOver(e);

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Only one supported video file is accepted; FileDrop warns about any other drop, and the
        // path is left unchanged.
        if (FileDrop.TakeSingleFile(sender, e, Services.FFmpegService.IsVideoFile) is { } file)
            VM.InputFilePath = file;
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Lang.Get("VideoFilter"),
            Title = Lang.Get("VideoFilterTitle"),
        };
        if (dlg.ShowDialog() == true)
            VM.InputFilePath = dlg.FileName;
    }

    private void BtnOutputBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Lang.Get("OutputFilter"),
            Title = Lang.Get("OutputFilterTitle"),
            FileName = System.IO.Path.GetFileName(VM.OutputFilePath ?? ""),
        };
        if (dlg.ShowDialog() == true)
            VM.OutputFilePath = dlg.FileName;
    }
}
