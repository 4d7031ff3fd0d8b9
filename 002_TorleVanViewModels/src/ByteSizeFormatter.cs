using System.Globalization;

namespace TorleVan.ViewModels;

/// <summary>Byte counts as people read them: bytes under 1 KB, then KB, MB, GB and up in steps of 1024.</summary>
public static class ByteSizeFormatter
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB", "EB"];

    /// <summary>For example 1 gives "1 byte", 1536 gives "1.5 KB" and 20480 gives "20 KB".</summary>
    public static string Format(long bytes)
    {
        if (bytes < 1024)
            return bytes.ToString("N0", CultureInfo.CurrentCulture) + (bytes == 1 ? " byte" : " bytes");

        double value = bytes;
        int unit = -1;
        do { value /= 1024; unit++; } while (value >= 1024 && unit < Units.Length - 1);
        // One decimal under ten, where it still says something; whole numbers above.
        return value.ToString(value < 10 ? "0.#" : "N0", CultureInfo.CurrentCulture) + " " + Units[unit];
    }
}
