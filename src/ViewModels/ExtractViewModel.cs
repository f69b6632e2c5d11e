// SCAFFOLD placeholder: replaced by the real view model.
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Models;

namespace VideoForge.ViewModels;

public partial class ExtractViewModel : ObservableObject, IProcessingTab
{
    private readonly MainViewModel _main;
    public ExtractViewModel(MainViewModel main) { _main = main; }
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string? _outputFilePath;
    [RelayCommand] private void CancelCommand() { }
    [ObservableProperty] private string? _inputFilePath;
    [ObservableProperty] private MediaInfo? _mediaInfo;
    [ObservableProperty] private bool _autoDetect;
    [ObservableProperty] private string _currentPosition = "";
}
