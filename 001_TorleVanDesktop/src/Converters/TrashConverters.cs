using Avalonia.Data.Converters;

namespace TorleVan.Desktop.Converters
{
	/// <summary>
	/// Converts from <see cref="TorleVan.ViewModels.MainViewModel.InTrash" />
	/// to the permanent-delete surface's text.
	/// </summary>
	public static class TrashConverters
	{
		/// <summary>
		/// Inside the Trash the delete is immediate, so the label, keys and tip all switch on the
		/// same flag.
		/// </summary>
		public static readonly IValueConverter ToDeleteLabel =
			new FuncValueConverter<bool, string>(inTrash =>
				inTrash ? PlatformUi.DeleteImmediatelyTileLabel : PlatformUi.DeleteTileLabel);

		/// <summary>The keyboard routes beside that tile, which are surface-specific.</summary>
		public static readonly IValueConverter ToDeleteKeys =
			new FuncValueConverter<bool, string>(inTrash =>
				inTrash ? PlatformUi.DeleteImmediatelyKeys : PlatformUi.DeleteKeys);

		public static readonly IValueConverter ToDeleteTip =
			new FuncValueConverter<bool, string>(inTrash =>
				inTrash ? PlatformUi.DeleteImmediatelyTip : PlatformUi.DeleteTip);
	}
}
