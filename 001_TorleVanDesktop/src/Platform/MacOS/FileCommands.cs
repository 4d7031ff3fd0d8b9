using System.Windows.Input;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Platform.MacOS
{
	/// <summary>
	/// The current window's file actions. They are recreated whenever the selected
	/// tab changes so the window menu cannot call a disposed directory surface.
	/// </summary>
	public sealed record FileCommands(
		ICommand NewWindow, ICommand NewTab, ICommand CloseTab, int TabCount)
	{
		/// <summary>Null when no tab is selected.</summary>
		public static FileCommands? For(WindowViewModel tabs) =>
			tabs.SelectedTab is { } current
				? new FileCommands(current.NewWindowCommand, tabs.NewTabCommand, tabs.CloseTabCommand, tabs.Tabs.Count)
				: null;
	}
}
