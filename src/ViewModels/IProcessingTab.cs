using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VideoForge.ViewModels;

/// <summary>
/// A tab that runs a job: MainViewModel watches IsProcessing and cancels through CancelCommandCommand.
/// </summary>
public interface IProcessingTab : INotifyPropertyChanged
{
    bool IsProcessing { get; }
    IRelayCommand CancelCommandCommand { get; }
}
