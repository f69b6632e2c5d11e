/*
 * Code-behind for a merge control that passes file paths to the MergeViewModel held in
 * DataContext. Dropped files and files picked in a multi-select open dialog both go, as a string
 * array, to AddFilesCommand. The save dialog writes the chosen path to OutputFilePath.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VideoForge.ViewModels;

namespace VideoForge.Views;

/// <summary>Merge/Concat 탭 - 코드비하인드 (파일 대화상자 + Drag&amp;Drop)</summary>
public partial class MergeTab : UserControl
{
    public MergeTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The cast runs on every access, so each handler needs DataContext to already be a
    /// MergeViewModel.
    /// </summary>
    private MergeViewModel VM => (MergeViewModel)DataContext;

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Any file drop gets the copy cursor; the type and count of files are not checked here.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
        else
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            VM.AddFilesCommand.Execute(files);
        }
    }

    private void BtnAddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = Lang.Get("VideoFilter"),
            Title = Lang.Get("VideoFilterTitle"),
            Multiselect = true
        };
        if (dlg.ShowDialog() == true)
        {
            VM.AddFilesCommand.Execute(dlg.FileNames);
        }
    }

    private void BtnOutputBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = Lang.Get("OutputFilter"),
            Title = Lang.Get("OutputFilterTitle"),
            FileName = Path.GetFileName(VM.OutputFilePath ?? "")
        };
        if (dlg.ShowDialog() == true)
        {
            VM.OutputFilePath = dlg.FileName;
        }
    }
}
