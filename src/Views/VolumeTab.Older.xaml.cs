/*
 * Code-behind for a volume control that takes one video file by drag and drop or an open dialog
 * into VolumeViewModel.InputFilePath. A save dialog sets OutputFilePath. Drag-over shows the copy
 * cursor only for a single file that FFmpegService.IsVideoFile accepts, and drop checks again.
 * Wheel turns on a slider move it by one SmallChange.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VideoForge.Services;
using VideoForge.ViewModels;

namespace VideoForge.Views;

/// <summary>Volume 탭 - 코드비하인드 (파일 대화상자 + Drag&amp;Drop)</summary>
public partial class VolumeTab : UserControl
{
    public VolumeTab()
    {
        InitializeComponent();
    }

    private VolumeViewModel VM => (VolumeViewModel)DataContext;

    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Dragging two files, or one file that is not a video, shows the no-drop cursor.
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
            // Drops of several files are ignored silently; a single non-video file gets a warning
            // box.
            if (files.Length == 1)
            {
                if (FFmpegService.IsVideoFile(files[0]))
                    VM.InputFilePath = files[0];
                else
                    MessageBox.Show(Lang.Get("UnsupportedFormat"), "VideoForge", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        // The drop is marked handled even when nothing was taken.
        e.Handled = true;
    }

    private void Slider_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is Slider slider)
        {
            // Only the sign of Delta counts, so each wheel event moves one step; with SmallChange
            // 1, Value 9.5 and Maximum 10, a wheel-up gives Min(10, 10.5) = 10.
            double step = slider.SmallChange;
            slider.Value = e.Delta > 0
                ? Math.Min(slider.Maximum, slider.Value + step)
                : Math.Max(slider.Minimum, slider.Value - step);
            // Marking it handled keeps the wheel event from reaching ancestors, such as a
            // scrolling container.
            e.Handled = true;
        }
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = Lang.Get("VideoFilter"),
            Title = Lang.Get("VideoFilterTitle")
        };
        if (dlg.ShowDialog() == true)
        {
            // This path picks one file and does not run the IsVideoFile check used for drops.
            VM.InputFilePath = dlg.FileName;
        }
    }

    private void BtnOutputBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = Lang.Get("OutputFilter"),
            Title = Lang.Get("OutputFilterTitle"),
            FileName = System.IO.Path.GetFileName(VM.OutputFilePath ?? "")
        };
        if (dlg.ShowDialog() == true)
        {
            VM.OutputFilePath = dlg.FileName;
        }
    }
}
