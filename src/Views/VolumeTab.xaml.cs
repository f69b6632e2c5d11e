/*
 * Sets one input video path and one output path on the bound VolumeViewModel from drag/drop and
 * file dialogs. It also lets the mouse wheel nudge any Slider wired to it. DataContext must be a
 * VolumeViewModel for the cast in VM.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VideoForge.Services;
using VideoForge.ViewModels;

using Microsoft.Win32;
using System.IO;

namespace VideoForge.Views;

/// <summary>Code-behind for the Volume tab: slider wheel, drag/drop target, dialogs.</summary>
public partial class VolumeTab : UserControl
{
    public VolumeTab()
    {
        InitializeComponent();
    }

    private VolumeViewModel VM => (VolumeViewModel)DataContext;

    private void OnDragOver(object sender, DragEventArgs e) => FileDrop.OnDragOver(e);

    private void OnDrop(object sender, DragEventArgs e)
    {
        // A null result leaves the current input path unchanged.
        var file = FileDrop.TakeSingleFile(sender, e, FFmpegService.IsVideoFile);
        if (file != null) VM.InputFilePath = file;
    }

    private void Slider_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Slider slider) return;
        var step = slider.SmallChange;
        // Only the sign of Delta counts, and 0 steps down. Example: Value 0.95, SmallChange 0.1,
        // Maximum 1.0 gives Min(1.0, 1.05) = 1.0.
        slider.Value = e.Delta > 0
            ? Math.Min(slider.Maximum, slider.Value + step)
            : Math.Max(slider.Minimum, slider.Value - step);
        // Marking the event handled stops it bubbling on to parent elements.
        e.Handled = true;
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = Lang.Get("VideoFilter"), Title = Lang.Get("VideoFilterTitle") };
        if (dlg.ShowDialog() == true) VM.InputFilePath = dlg.FileName;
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
