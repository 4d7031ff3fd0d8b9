using Avalonia.Data.Converters;

namespace TorleVan.Desktop.Converters
{
	public static class RenameConverters
	{
		/// <summary>A control's tooltip naming its action and keyboard route.</summary>
		public static readonly IValueConverter ToTip =
			new FuncValueConverter<string, string>(words => $"{words} ({PlatformUi.RenameKeys})");
	}
}
