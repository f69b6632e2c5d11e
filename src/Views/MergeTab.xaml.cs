/*
 * Passes files from drag/drop and the multi-select open dialog to the view model's add-files
 * command, and writes the save dialog's chosen path to its output property. Each handler reaches
 * the view model by casting DataContext, so the control must be bound to a MergeViewModel before
 * events fire.
 */
using System.Windows;
using System.Windows.Controls;
using VideoForge.Services;
using VideoForge.ViewModels;

using Microsoft.Win32;
using System.IO;

namespace VideoForge.Views;

/// <summary>Code-behind for the Merge tab: file list drag/drop, dialogs.</summary>
public partial class MergeTab : UserControl
{
    public MergeTab()
    {
        InitializeComponent();
    }

    private MergeViewModel VM => (MergeViewModel)DataContext;

    private void OnDragOver(object sender, DragEventArgs e) => FileDrop.OnDragOver(e);

    /// <summary>
    /// FFmpegService.IsVideoFile is handed to FileDrop as the test applied to dropped files.
    /// </summary>
    private void OnDrop(object sender, DragEventArgs e)
        => FileDrop.TakeFiles(sender, e, FFmpegService.IsVideoFile, files => VM.AddFilesCommand.Execute(files));

    private void BtnAddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = Lang.Get("VideoFilter"), Title = Lang.Get("VideoFilterTitle"), Multiselect = true };
        // ShowDialog returns bool?, so comparing with true skips both cancel and null.
        if (dlg.ShowDialog() == true)
        {
            VM.AddFilesCommand.Execute(dlg.FileNames);
        }
    }

    private void BtnOutputBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter   = Lang.Get("OutputFilter"),
            Title    = Lang.Get("OutputFilterTitle"),
            FileName = Path.GetFileName(VM.OutputFilePath ?? ""),
        };
        if (dlg.ShowDialog() == true) VM.OutputFilePath = dlg.FileName;
    }
}
