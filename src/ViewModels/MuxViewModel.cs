// SCAFFOLD placeholder: replaced by the real view model.
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Models;

namespace VideoForge.ViewModels;

public partial class MuxViewModel : ObservableObject, IProcessingTab
{
    private readonly MainViewModel _main;
    public MuxViewModel(MainViewModel main) { _main = main; }
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string? _outputFilePath;
    [RelayCommand] private void CancelCommand() { }
    [ObservableProperty] private string? _videoFilePath;
    [ObservableProperty] private string? _audioFilePath;
}
