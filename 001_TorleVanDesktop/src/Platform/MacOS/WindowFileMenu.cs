using System;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.Desktop.Platform.MacOS
{
	/// <summary>
	/// File actions for the native menu. Its items delegate to the active window.
	/// </summary>
	public sealed class WindowFileMenu
	{
		private Func<FileCommands?>? _commands;

		/// <param name="commands">The current window's file actions (null before one exists).</param>
		public WindowFileMenu(Func<FileCommands?> commands)
		{
			_commands = commands;
			NewWindow = Item(PlatformUi.DockNewWindowHeader, PlatformUi.NewWindowGesture, now => now.NewWindow);
			NewTab = Item(PlatformUi.NewTabHeader, PlatformUi.NewTabGesture, now => now.NewTab);
			Close = Item(PlatformUi.CloseWindowHeader, PlatformUi.CloseTabGesture, now => now.CloseTab);
			Menu = new NativeMenu { NewWindow, NewTab, new NativeMenuItemSeparator(), Close };
			Menu.NeedsUpdate += (_, _) => Update();
			Update();
		}

		public NativeMenu Menu { get; }

		public NativeMenuItem NewWindow { get; }

		public NativeMenuItem NewTab { get; }

		public NativeMenuItem Close { get; }

		/// <summary>Called when the last window closes and there is nothing to signal.</summary>
		public void WindowClosed()
		{
			// Once cleared, no commands can execute and Close falls back to its window label.
			_commands = null;
			Update();
		}

		/// <summary>Called each time the menu opens: the tab count may have changed.</summary>
		public void Update()
		{
			// Closing the last tab closes the window, so the label names what Command+W does.
			Close.Header = (_commands?.Invoke() is { TabCount: > 1 }) ? PlatformUi.CloseTabHeader : PlatformUi.CloseWindowHeader;
			// Each item's enabled state depends on whether a window exists, so all three are
			// re-queried.
			foreach (var item in new[] { NewWindow, NewTab, Close })
				((RelayCommand)item.Command!).NotifyCanExecuteChanged();
		}

		/// <summary>
		/// The commands are resolved at click time, not at construction, so an item always acts on
		/// the window current when chosen.
		/// </summary>
		private NativeMenuItem Item(string header, KeyGesture gesture, Func<FileCommands, ICommand> command) => new NativeMenuItem(header)
		{
			Gesture = gesture,
			Command = new RelayCommand(
				() =>
				{
					var now = _commands?.Invoke();
					// The window's own CanExecute still applies; a disallowed action does nothing.
					if (now is not null && command(now).CanExecute(null))
						command(now).Execute(null);
				},
				() => _commands?.Invoke() is not null)
		};
	}
}
