// SCAFFOLD placeholder: replaced by the real view model.
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VideoForge.Models;

namespace VideoForge.ViewModels;

public partial class MergeViewModel : ObservableObject, IProcessingTab
{
    private readonly MainViewModel _main;
    public MergeViewModel(MainViewModel main) { _main = main; }
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private string? _outputFilePath;
    [RelayCommand] private void CancelCommand() { }
    [RelayCommand] private void AddFiles(string[] files) { }
}
