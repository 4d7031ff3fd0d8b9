using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorleVan.ViewModels;

/// <summary>
/// A key the user may press in the welcome tutorial.
/// </summary>
public sealed partial class WelcomeKeyViewModel : ViewModelBase
{
    /// <summary>
    /// The caps are kept as given, without a copy, so the caller shouldn't change the list
    /// afterwards.
    /// </summary>
    public WelcomeKeyViewModel(IReadOnlyList<string> caps, string text)
    {
        Caps = caps;
        Text = text;
    }

    /// <summary>
    /// The labels on the keycap, from top to bottom.
    /// </summary>
    public IReadOnlyList<string> Caps { get; }

    /// <summary>
    /// What pressing the key does.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Whether the user pressed the key, and saw it light up.
    /// </summary>
    [ObservableProperty]
    public partial bool IsTried { get; private set; }

    /// <summary>
    /// Marks the key as tried.
    /// </summary>
    public void Try() => IsTried = true;
}
