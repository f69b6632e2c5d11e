// SCAFFOLD placeholder: replaced by the real view model.
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Models;

namespace VideoForge.ViewModels;

public partial class VolumeViewModel : ObservableObject, IProcessingTab
{
    private readonly MainViewModel _main;
    public VolumeViewModel(MainViewModel main) { _main = main; }
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string? _outputFilePath;
    [RelayCommand] private void CancelCommand() { }
    [ObservableProperty] private string? _inputFilePath;
}
