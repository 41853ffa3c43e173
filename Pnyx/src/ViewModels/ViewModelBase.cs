using CommunityToolkit.Mvvm.ComponentModel;

namespace Pnyx.ViewModels;

/// <summary>
/// Base of every view model: property change notification through CommunityToolkit.Mvvm.
/// </summary>
public abstract class ViewModelBase : ObservableObject;
