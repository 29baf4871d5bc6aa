using ReactiveUI;

namespace OA_Launcher.ViewModels;

/// <summary>
/// Base class for all view models, providing ReactiveUI INotifyPropertyChanged implementation
/// </summary>
public class ViewModelBase : ReactiveObject
{
}
