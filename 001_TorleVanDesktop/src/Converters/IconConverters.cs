using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Converters
{
	/// <summary>
	/// Resolves a <see cref="FileIcon" /> to its outline geometry and its
	/// type's color, through styled resources a theme may replace wholesale.
	/// </summary>
	public static class IconConverters
	{
		/// <summary>
		/// A missing key, or a resource of another type, gives null, leaving the icon blank rather
		/// than failing.
		/// </summary>
		private static T? Find<T>(string key) where T : class =>
			Application.Current!.TryGetResource(key, null, out var value) ? value as T : null;

		/// <summary>
		/// The resource key is the enum name, such as "Icon.Folder".
		/// </summary>
		public static readonly IValueConverter ToGeometry = new FuncValueConverter<FileIcon, Geometry?>(
			icon => Find<Geometry>($"Icon.{icon}"));

		public static readonly IValueConverter ToBrush = new FuncValueConverter<FileIcon, IBrush?>(
			icon => Find<IBrush>($"IconBrush.{icon}"));
	}
}
