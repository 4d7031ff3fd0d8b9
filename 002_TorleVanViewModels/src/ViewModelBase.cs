using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.ViewModels;

/// <summary>
/// A part of the program which can have properties and notify about their changes.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
