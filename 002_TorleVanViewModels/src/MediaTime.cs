namespace TorleVan.ViewModels;

/// <summary>How a playback position is shown, in both hosts.</summary>
public static class MediaTime
{
    /// <summary>The position beside the timeline, as the system's own players show it: minutes and
    /// seconds, with hours once the file reaches them. Until the length of the file is known, only
    /// the position is shown.</summary>
    public static string Label(TimeSpan position, TimeSpan duration)
    {
        // A negative position shows as zero, and one past a known length shows as the length;
        // while the length is still zero the position passes through unchanged.
        position = Clamp(position, duration);

        // Both values share one format, so hours show for the position as well once either side
        // reaches an hour: 5 minutes into a 1:10:00 file reads "0:05:00 / 1:10:00".
        var format = duration.TotalHours >= 1 || position.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss";

        // A zero or negative length counts as not yet known, so the label shows only the position.
        return duration <= TimeSpan.Zero ? position.ToString(format) : $"{position.ToString(format)} / {duration.ToString(format)}";
    }

    /// <summary>How far along the timeline the position falls, from nothing at the start to one at
    /// the end. Nothing when the length of the file is not yet known to divide by.</summary>
    public static double Fraction(TimeSpan position, TimeSpan duration) =>
        duration <= TimeSpan.Zero ? 0 : Math.Clamp(position / duration, 0, 1);

    /// <summary>The position a fraction of the timeline names; nothing when the length is not yet
    /// known.</summary>
    public static TimeSpan AtFraction(double fraction, TimeSpan duration) =>
        duration <= TimeSpan.Zero ? TimeSpan.Zero : duration * Math.Clamp(fraction, 0, 1);

    /// <summary>
    /// A max of zero or less bounds nothing above, only below.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value, TimeSpan max) =>
        value < TimeSpan.Zero ? TimeSpan.Zero : (value > max && max > TimeSpan.Zero ? max : value);
}
