using Avalonia;
using Avalonia.Data.Converters;

namespace TorleVan.Desktop.Converters
{
	/// <summary>Converters that shape list and grid layout.</summary>
	public static class LayoutConverters
	{
		/// <summary>
		/// Gives the first item of a classification subfolder group extra breathing
		/// room above it, separating the groups the way Finder's sections do.
		/// </summary>
		public static readonly IValueConverter SectionMargin =
			new FuncValueConverter<bool, Thickness>(isSectionStart => isSectionStart
				? new Thickness(4, 16, 4, 0)
				: new Thickness(4, 0));
	}
}
