using System.Reflection;

namespace TorleVan.ViewModels;

/// <summary>Where feedback and problem reports go. It is kept in one place so that everything saying where to report says the same thing.</summary>
public static class Feedback
{
    public const string RepositoryUrl = "https://github.com/example-org/app-feedback";
    public static Uri NewIssue { get; } = new($"{RepositoryUrl}/issues/new/choose");

    public const string EmailAddress = "feedback@app-feedback.example";

    /// <summary>A ready-filled email, signed with the app's version and the system it runs on. The rest is for the person to write.</summary>
    public static Uri Email(string? version, string system)
    {
        var label = AboutViewModel.ShortVersion(version) ?? "version unknown";
        // The "-- " line marks the signature as one, and lines use CRLF as mail bodies expect.
        var body = "\r\n\r\n-- \r\nTorleVan " + label + "\r\n" + system;
        // Subject and body are escaped so spaces and line breaks survive inside the mailto link.
        return new Uri($"mailto:{EmailAddress}?subject={Uri.EscapeDataString("TorleVan feedback")}&body={Uri.EscapeDataString(body)}");
    }

    /// <summary>The email for this app, with its own version and the operating system's description and architecture.</summary>
    public static Uri EmailForThisApp() =>
        Email(typeof(Feedback).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
              $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
}
