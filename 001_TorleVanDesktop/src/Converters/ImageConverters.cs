using System.IO;
using System.Runtime.CompilerServices;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace TorleVan.Desktop.Converters
{
	/// <summary>Converters for the Finder details inspector.</summary>
	public static class ImageConverters
	{
		/// <summary>Decodes raw image bytes into a bitmap.</summary>
		public static readonly IValueConverter FromBytes =
			new FuncValueConverter<byte[]?, Bitmap?>(data => data is { Length: > 0 }
				? new Bitmap(new MemoryStream(data))
				: null);

		/// <summary>
		/// Entries are tied to the byte array's lifetime, so a bitmap is dropped once no one holds
		/// its bytes.
		/// </summary>
		private static readonly ConditionalWeakTable<byte[], Bitmap> SharedBitmaps = new();

		/// <summary>Reuses the bitmap already decoded from the same byte array.</summary>
		public static readonly IValueConverter FromSharedBytes =
			new FuncValueConverter<byte[]?, Bitmap?>(data => data is { Length: > 0 }
				? SharedBitmaps.GetValue(data, bytes => new Bitmap(new MemoryStream(bytes)))
				: null);

		/// <summary>Formats a byte count for display.</summary>
		public static readonly IValueConverter ByteSize =
			new FuncValueConverter<long, string>(ViewModels.ByteSizeFormatter.Format);
	}
}
