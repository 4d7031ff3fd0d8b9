using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace TorleVan.ViewModels;

public sealed class AboutViewModel : ObservableObject
{
    public const string Company = "Ixmelor IT";
    public const string WebsiteUrl = "https://file-explorer.example";

    private readonly string? _version;

    // A passed value wins; otherwise Copyright falls back to the company line.
    private readonly string? _copyright;

    public AboutViewModel(string? version, string? copyright)
    {
        _version = version;
        _copyright = copyright;
        Website = new Uri(WebsiteUrl);
    }

    public string Name => "TorleVan";
    public string Description => "A file explorer for macOS, Windows and Linux.";

    public string VersionText
    {
        get
        {
            var version = ShortVersion(_version);
            // A null or blank version, including a missing attribute, gives "Version unknown".
            return version == null ? "Version unknown" : "Version " + version;
        }
    }

    // "1.2.3+sha" becomes "1.2.3 (first seven characters of sha)".
    public static string? ShortVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return null;
        var plus = version.IndexOf('+');
        if (plus < 0) return version;

        var sha = version[(plus + 1)..];
        // Math.Min keeps a short hash whole, so "1.2+ab" gives "1.2 (ab)", and a trailing '+'
        // gives "1.2 ()".
        return version[..plus] + " (" + sha[..Math.Min(7, sha.Length)] + ")";
    }

    /// <summary>
    /// The year comes from the local clock each time the property is read.
    /// </summary>
    public string Copyright => string.IsNullOrWhiteSpace(_copyright)
        ? $"© {DateTime.Now.Year} {Company}"
        : _copyright;

    public Uri Website { get; }

    /// <summary>
    /// Only the host is shown; the scheme and any path are dropped.
    /// </summary>
    public string WebsiteText => Website.Host;

    // Optional; CanCheckForUpdates says whether it should be offered.
    public ICommand? CheckForUpdatesCommand { get; init; }
    public bool CanCheckForUpdates => CheckForUpdatesCommand != null;

    public ICommand? ShowNoticesCommand { get; init; }
    public bool CanShowNotices => ShowNoticesCommand != null;

    private string? _noticesError;
    public string? NoticesError
    {
        get => _noticesError;
        private set
        {
            // SetProperty returns false for an unchanged value, so HasNoticesError is announced
            // only on a real change.
            if (SetProperty(ref _noticesError, value)) OnPropertyChanged(nameof(HasNoticesError));
        }
    }
    public bool HasNoticesError => NoticesError != null;

    // A failure to open says where the notices can be found by hand.
    private void OpenNotices(Action<string> openFile, string path)
    {
        try
        {
            openFile(path);
            // A successful open clears the error left by an earlier attempt.
            NoticesError = null;
        }
        catch (Exception ex)
            when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Any other exception type escapes through the command.
            NoticesError = "The notices could not be opened. They are in " + path;
        }
    }

    // The folders the notices can sit in: beside the app, then in ../Resources.
    public static string? FindNotices(string appDirectory, Func<string, bool> fileExists) =>
        new[]
        {
            Path.Combine(appDirectory, NoticesFileName),
            Path.GetFullPath(Path.Combine(appDirectory, "..", "Resources", NoticesFileName)),
        }.FirstOrDefault(fileExists);

    public const string NoticesFileName = "THIRD-PARTY-NOTICES.txt";

    /// <summary>
    /// Without openFile no search is made and ShowNoticesCommand stays null. FindNotices also
    /// returns null when neither folder has the file.
    /// </summary>
    public static AboutViewModel FromAssembly(
        Assembly assembly, Action? checkForUpdates = null,
        Action<string>? openFile = null)
    {
        // Resolved once, so the command doesn't look for the file again.
        var notices = openFile == null ? null
            : FindNotices(AppContext.BaseDirectory, File.Exists);
        // The lambda captures the variable, not a value. It runs only when the command executes,
        // which is after the assignment. That is why about! and openFile! hold: notices is
        // non-null only when openFile was given.
        AboutViewModel? about = null;
        about = new AboutViewModel(
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright)
        {
            CheckForUpdatesCommand = checkForUpdates == null ? null : new RelayCommand(checkForUpdates),
            ShowNoticesCommand = notices == null
                ? null
                : new RelayCommand(() => about!.OpenNotices(openFile!, notices)),
        };
        return about;
    }
}
