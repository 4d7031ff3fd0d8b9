namespace TorleVan.Desktop;

/// <summary>A keystroke that acts on the whole window; see <see cref="PlatformUi.WindowKeyGestures"/>.</summary>
public enum WindowKey
{
    Back,
    Forward,
    Up,
    Refresh,
    EditAddress,
    TogglePreview,
    ToggleAsk,
    NewFolder,
    NewWindow,
    Pin,
    Icons,
    Details,
    Eject,
}

/// <summary>What the keyboard is typing into: nothing, a one-line field, or text.</summary>
public enum Typing
{
    No,
    InField,
    InText,
}
