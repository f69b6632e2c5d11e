/*
 * Code-behind for the extract panel: Initialize sets the view model as DataContext and shows the
 * source's video and audio description whenever MediaInfo changes, hiding the video line for
 * sources without video. It also re-renders those texts when the language changes. Drag-and-drop
 * and the two file dialogs write the input and output paths into the view model through VM.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VideoForge.Services;
using VideoForge.ViewModels;

namespace VideoForge.Views;

public partial class ExtractTab : UserControl
{

    public ExtractTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// DataContext is cast on each access; the handlers below assume Initialize has already set it
    /// to an ExtractViewModel.
    /// </summary>
    private ExtractViewModel VM => (ExtractViewModel)DataContext;

    public void Initialize(ExtractViewModel vm)
    {
        DataContext = vm;

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ExtractViewModel.MediaInfo) && vm.MediaInfo != null)
            {
                txtVideoInfo.Text = vm.MediaInfo.VideoDisplayString();
                txtVideoInfo.Visibility = vm.MediaInfo.HasVideo ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                txtAudioInfo.Text = vm.MediaInfo.AudioDisplayString();
            }
        };

        // Refreshes only once media info is loaded; before that there is nothing to re-render.
        LangProvider.Instance.PropertyChanged += (_, _) =>
        {
            // Re-trigger MediaInfo display to refresh unit labels
            if (vm.MediaInfo != null)
            {
                txtVideoInfo.Text = vm.MediaInfo.VideoDisplayString();
                txtAudioInfo.Text = vm.MediaInfo.AudioDisplayString();
            }
        };
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Accepts exactly one file that the service treats as video; every other drag shows
            // no-drop.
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
            // Several dropped files are ignored without a message; a single non-video file brings
            // up a warning.
            if (files.Length == 1)
            {
                if (FFmpegService.IsVideoFile(files[0]))
                    VM.InputFilePath = files[0];
                else
                    MessageBox.Show(Lang.Get("UnsupportedFormat"), "VideoForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        e.Handled = true;
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = Lang.Get("VideoFilter"),
            Title = Lang.Get("VideoFilterTitle"),
        };
        if (dlg.ShowDialog() == true)
            VM.InputFilePath = dlg.FileName;
    }

    private void BtnOutputBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = Lang.Get("OutputFilter"),
            Title = Lang.Get("OutputFilterTitle"),
            FileName = System.IO.Path.GetFileName(VM.OutputFilePath ?? ""),
        };
        if (dlg.ShowDialog() == true)
            VM.OutputFilePath = dlg.FileName;
    }
}
