using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>
/// The problem-report window: the report, and how it gets sent — through GitHub, by email, or as
/// text to copy. The system and app details are added to every way, so the report itself only has
/// to say what happened. The log and the error details may carry personal paths, so those have the
/// owner's name and the user's home folder blocked out before they are shown.
/// </summary>
public sealed partial class ReportProblemViewModel : ObservableObject
{
    /// <summary>The longest a pre-filled email link may be.</summary>
    public const int MaxEmailLength = 2000;

    /// <summary>How many lines of the log are attached.</summary>
    public const int LogLines = 40;

    private readonly ReportSystem system;
    private readonly string? log;
    private readonly string? errorDetails;
    private readonly Action<string> open;
    private readonly Func<string, Task> copyText;

    public ReportProblemViewModel(ReportSystem system, string? log, string? errorDetails,
        Action<string> open, Func<string, Task> copyText)
    {
        this.system = system;
        // Line endings become "\n" here because Fit splits the attachment on '\n' and the email
        // link turns '\n' into "\r\n". The home folder is hidden before the name: when the name is
        // part of the home path, replacing it first would leave the folder unmatched.
        this.log = string.IsNullOrWhiteSpace(log) ? null : HidePersonal(log.ReplaceLineEndings("\n").Trim(), system);
        this.errorDetails = string.IsNullOrWhiteSpace(errorDetails)
            ? null : HidePersonal(errorDetails.ReplaceLineEndings("\n").Trim(), system);
        this.open = open;
        this.copyText = copyText;
    }

    /// <summary>What went wrong, in the owner's own words.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Report), nameof(IsTooLongForLink))]
    private string description = "";

    /// <summary>Whether the log is attached.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Report), nameof(IsTooLongForLink))]
    private bool includeLog;

    /// <summary>Whether the log can be included at all — an error message has none.</summary>
    public bool CanIncludeLog => log is not null && errorDetails is null;

    /// <summary>Whether the report is about an error message rather than about the application.</summary>
    public bool HasErrorDetails => errorDetails is not null;

    /// <summary>Whether the error's details are attached.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Report), nameof(IsTooLongForLink))]
    private bool includeErrorDetails = true;

    /// <summary>The report, exactly as it is put into the form, the email, or on the clipboard.</summary>
    public string Report => Text(Description, Attachment);

    /// <summary>Whether the report is too long to put into a link whole.</summary>
    public bool IsTooLongForLink { get { BuildFormLink(out var cut); return cut; } }

    /// <summary>Whether something could not be done, and the message saying what.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; private set; }

    /// <summary>Whether <see cref="Error"/> says something.</summary>
    public bool HasError => Error is not null;

    /// <summary>Whether the report has been put on the clipboard.</summary>
    [ObservableProperty]
    public partial bool IsCopied { get; private set; }

    /// <summary>
    /// Any change to what goes in the report clears the copied mark, so it never claims an older
    /// report is on the clipboard.
    /// </summary>
    partial void OnDescriptionChanged(string value) => IsCopied = false;

    partial void OnIncludeLogChanged(bool value) => IsCopied = false;

    partial void OnIncludeErrorDetailsChanged(bool value) => IsCopied = false;

    /// <summary>The link to the app's GitHub feedback issue form, with everything filled in.</summary>
    public Uri BuildFormLink(out bool cut) => Fit(MaxLinkLength, out cut, (description, attachment) =>
    {
        var fields = new List<(string Id, string Value)>();
        var firstLine = FirstLine(description);
        // An empty first line adds no title field.
        if (firstLine is { Length: > 0 })
            fields.Add(("title", firstLine));
        fields.Add(("what-happened", description.Trim()));
        // A missing version leaves the form's field empty, while the text version says "unknown".
        fields.Add(("version", AboutViewModel.ShortVersion(this.system.Version) ?? ""));
        fields.Add(("system", this.system.System));
        fields.Add(("system-version", this.system.SystemVersion));
        fields.Add(("details", Details(attachment)));
        // Each value is escaped on its own, so "&" or "=" in the description cannot start another
        // field.
        var query = string.Join("&", fields.Select(field => field.Id + "=" + Uri.EscapeDataString(field.Value)));
        return new Uri("https://github.com/example-owner/example-feedback/issues/new?template=1-problem.yml&" + query);
    });

    /// <summary>The link to a new email message, with everything filled in.</summary>
    public Uri BuildEmailLink(out bool cut) => Fit(MaxEmailLength, out cut, (description, attachment) =>
    {
        var firstLine = FirstLine(description);
        var subject = firstLine is { Length: > 0 } ? "TorleVan problem: " + firstLine : "TorleVan problem";
        // Line breaks in a mailto body are written as CR LF.
        var body = Text(description, attachment).Replace("\n", "\r\n");
        return new Uri($"mailto:feedback@reports.example?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}");
    });

    /// <summary>Opens the report in the user's web browser and closes the window.</summary>
    [RelayCommand]
    private void OpenForm() => Open(BuildFormLink(out _), "a browser");

    /// <summary>Opens a new email message with the report in it, and closes the window.</summary>
    [RelayCommand]
    private void Email() => Open(BuildEmailLink(out _), "an email app");

    /// <summary>Puts the report on the clipboard.</summary>
    [RelayCommand]
    private async Task CopyReportAsync()
    {
        // IsCopied is set only after the copy finishes; if copying throws, it stays as it was.
        await this.copyText(Report);
        this.IsCopied = true;
    }

    /// <summary>Opens a link, and closes the window; says what could not be opened instead.</summary>
    private void Open(Uri link, string what)
    {
        try
        {
            open(link.AbsoluteUri);
            // The error is cleared and Done raised only when open returned. The listed exceptions
            // become a message; others propagate out of the command.
            this.Error = null;
            Done?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            this.Error = $"Couldn't open {what}. Copy the report and send it to feedback@reports.example.";
        }
    }

    /// <summary>Raised when the report has been sent and the window should be closed.</summary>
    public event EventHandler? Done;

    /// <summary>The details attached to the report, or none, when there are none.</summary>
    private string? Attachment
    {
        get
        {
            // Error details take precedence: with them the log is never attached, matching
            // CanIncludeLog.
            if (this.errorDetails is not null)
                return this.IncludeErrorDetails ? "Error details:\n" + this.errorDetails : null;
            return this.IncludeLog && this.log is not null ? "Last lines of the log:\n" + this.log : null;
        }
    }

    /// <summary>The details each way of sending the report carries: the platform, and the attachment when there is one.</summary>
    private string Details(string? attachment) => attachment is null ? this.system.Platform : this.system.Platform + "\n\n" + attachment;

    /// <summary>The report as it is put into the form, the email, or on the clipboard.</summary>
    private string Text(string description, string? attachment)
    {
        return string.Join("\n",
            "What happened?",
            description.Trim().Length == 0 ? "(not described)" : description.Trim(),
            "",
            "Version: " + (AboutViewModel.ShortVersion(this.system.Version) ?? "unknown"),
            "System: " + this.system.System,
            "System version: " + this.system.SystemVersion,
            "",
            "Anything else?",
            Details(attachment));
    }

    /// <summary>
    /// Puts as much of the description and of the details as are wanted on as fits into a link of the given length.
    /// </summary>
    private Uri Fit(int maxLength, out bool cut, Func<string, string?, Uri> build)
    {
        // Read once, so every build in this call works from the same description and attachment.
        var description = this.Description;
        var attachment = this.Attachment;
        var uri = build(description, attachment);
        cut = false;
        // The limit applies to the escaped link, so characters that need escaping count several
        // times; "é" takes 6 characters.
        if (uri.AbsoluteUri.Length <= maxLength)
            return uri;
        // Any trimming counts as cut, even when the first shortened link fits.
        cut = true;

        // Take lines out of the details, one at a time: the oldest lines of the log, or the last lines
        // of the error's details, whose first few lines are always kept.
        if (attachment is not null)
        {
            var lines = attachment.Split('\n').ToList();
            // The first line is the attachment's heading; it stays while the lines below it are
            // removed.
            var title = lines[0];
            lines.RemoveAt(0);
            var fromLog = this.errorDetails is null;
            // Error details keep their first ErrorLinesKept lines. A log can lose every line, and
            // then the attachment is dropped altogether.
            var kept = fromLog ? 0 : Math.Min(ErrorLinesKept, lines.Count);
            while (lines.Count > kept)
            {
                lines.RemoveAt(fromLog ? 0 : lines.Count - 1);
                // The "…" marks where lines went. It comes before the rest for the log, whose
                // oldest lines go first, and after it for error details, which lose their last
                // lines.
                attachment = lines.Count == 0 ? null
                    : title + "\n" + (fromLog ? "…\n" : "") + string.Join("\n", lines) + (fromLog ? "" : "\n…");
                uri = build(description, attachment);
                if (uri.AbsoluteUri.Length <= maxLength)
                    return uri;
            }
        }

        // Leave the details out when even an empty description cannot carry them, and find the longest
        // part of the description that fits, halving the search range on each check.
        if (build(Shorten(description, 0), attachment).AbsoluteUri.Length > maxLength)
            attachment = null;
        var candidate = 0;
        var high = description.Length; // the whole of the text is the longest prefix that can fit
        while (candidate < high)
        {
            // With candidate 4 and high 5 the middle is 5. Rounding down would give 4, and
            // "candidate = middle" would then leave the range unchanged forever.
            var middle = (candidate + high + 1) / 2; // the range's middle, rounded upwards, so the search ends
            if (build(Shorten(description, middle), attachment).AbsoluteUri.Length <= maxLength)
                candidate = middle;
            else
                high = middle - 1;
        }
        return build(Shorten(description, candidate), attachment);
    }

    /// <summary>The text, cut to a length and marked with a sign that the rest of it is left out.</summary>
    private static string Shorten(string text, int length)
    {
        // A length covering the whole text returns it without the mark, so the search's upper
        // bound yields the full description.
        if (length >= text.Length)
            return text;
        text = text[..length];

        // Some characters take two places in the text, so the cut must not leave the first half
        // of such a pair at the end.
        return (text.Length > 0 && char.IsHighSurrogate(text[^1]) ? text[..^1] : text) + "…";
    }

    /// <summary>The line the description leads with, shortened when it is longer than 80 characters.</summary>
    private static string? FirstLine(string description)
    {
        var line = description.Trim().Split('\n')[0].Trim();
        // 79 characters plus "…" keeps the title at 80.
        return line.Length > 80 ? Shorten(line, 79) : line;
    }

    /// <summary>Hides somebody's name in a text, as it says.</summary>
    public static string HideUser(string text, string? userName) =>
        string.IsNullOrWhiteSpace(userName) || userName.Length < 2 ? text
            : Regex.Replace(text, "(?<![\\p{L}\\p{N}_])" + Regex.Escape(userName) + "(?![\\p{L}\\p{N}_])",
                "<user>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Hides the user's home folder in a text. On Windows a path may be written with either
    /// separator, so both are taken.
    /// </summary>
    public static string HideHome(string text, string homeFolder)
    {
        // The trailing separator is dropped so paths inside the folder match. Too short a value,
        // such as "/", is not hidden at all.
        var home = Path.TrimEndingDirectorySeparator(homeFolder);
        if (home.Length < 3)
            return text; // no usable home folder

        var escaped = Regex.Escape(home);
        if (OperatingSystem.IsWindows())
            escaped = Regex.Escape(home.Replace('/', '\\')).Replace("\\\\", "[\\\\/]");

        // Only where the folder's name ends, so a longer folder name that starts the same way is left alone.
        return Regex.Replace(text, escaped + "(?![^/\\\\\\s\"':;,.<>)\\]])", "~",
            (OperatingSystem.IsWindows() ? RegexOptions.IgnoreCase : RegexOptions.None) | RegexOptions.CultureInvariant);
    }

    /// <summary>The longest a link to the form may be; shorter on Windows.</summary>
    public static int MaxLinkLength { get; } =
        OperatingSystem.IsWindows() ? 2000 :
        6000;

    /// <summary>How many lines of the error's details are kept when the message is made shorter.</summary>
    private const int ErrorLinesKept = 6;

    /// <summary>Hides the owner's name and the user's home folder in a text.</summary>
    private static string HidePersonal(string text, ReportSystem system) => HideUser(HideHome(text, system.HomeFolder), system.UserName);
}
