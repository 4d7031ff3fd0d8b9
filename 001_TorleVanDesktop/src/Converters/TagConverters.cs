using System.Collections.Generic;
using Avalonia.Data.Converters;
using Avalonia.Media;
using TorleVan.Core.Models;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Converters
{
	/// <summary>Converters from the tag palette to what the Tags surfaces draw.</summary>
	public static class TagConverters
	{
		/// <summary>Finder's stock colors. Kept away from the view model so Core
		/// stays free of Avalonia types.</summary>
		private static readonly Dictionary<TagColor, IBrush> Brushes = new()
		{
			[TagColor.Red] = new SolidColorBrush(Color.Parse("#FF3B30")),
			[TagColor.Orange] = new SolidColorBrush(Color.Parse("#FF9500")),
			[TagColor.Yellow] = new SolidColorBrush(Color.Parse("#FFCC00")),
			[TagColor.Green] = new SolidColorBrush(Color.Parse("#34C759")),
			[TagColor.Blue] = new SolidColorBrush(Color.Parse("#007AFF")),
			[TagColor.Purple] = new SolidColorBrush(Color.Parse("#AF52DE")),
			[TagColor.Gray] = new SolidColorBrush(Color.Parse("#8E8E93")),
		};

		/// <summary>Names a tag and its keyboard route for a swatch's tooltip, like
		/// <see cref="RenameConverters" /> does for rename.</summary>
		public static readonly IValueConverter ToTip =
			new FuncValueConverter<TagChoice?, string>(choice =>
				choice is null ? "" : $"{choice.Name} ({PlatformUi.TagKeys(choice.Color)})");

		/// <summary>
		/// A colour missing from the table yields a null brush.
		/// </summary>
		public static readonly IValueConverter ToBrush =
			new FuncValueConverter<TagColor, IBrush?>(color => Brushes.GetValueOrDefault(color));
	}
}
