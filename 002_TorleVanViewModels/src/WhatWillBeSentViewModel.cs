/*
 * Shows what a folder's context would send to an AI provider before anything is sent, lets the
 * user choose names only or names with text, and records how the dialog closed. Construction runs
 * the broad-folder check, following links, and a broad result forces names only; CreateAsync runs
 * that check on a worker. Each change of Level calls LoadAsync, which cancels the previous build
 * and keeps only the latest result in Context, from which every list and text property is derived.
 * AllowForFolder writes the permission before closing, and Close raises CloseRequested at most
 * once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>
/// The "send this folder to AI" dialog, before anything is sent. Changing the level rebuilds from
/// disk; promising to remember means writing the remembered list, which is why that waits.
/// </summary>
public sealed partial class WhatWillBeSentViewModel : ObservableObject, IDisposable
{
    private readonly IFolderContextService _contexts;
    private readonly AiFolderPermissions _permissions;
    private readonly Func<DateTimeOffset> _now;
    private readonly FolderContextOptions _options;
    /// <summary>
    /// Source for the build in progress; each load replaces it, and a build whose source is no
    /// longer this field is treated as stale and its result dropped.
    /// </summary>
    private CancellationTokenSource? _building;
    private bool _disposed;
    /// <summary>
    /// Guards Close so that Choice is set and CloseRequested raised only for the first choice.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// A change notifies the two option properties and, through OnLevelChanged, starts a new build.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SendsNamesOnly), nameof(SendsText))]
    private FolderContextLevel _level;

    /// <summary>
    /// Null while loading or after a failure; the allow commands need it, so they stay disabled
    /// until a build succeeds.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary), nameof(TextFiles), nameof(LeftOut), nameof(HasTextFiles),
        nameof(HasLeftOut), nameof(Rows), nameof(NothingListed), nameof(NotListedText), nameof(ExactText))]
    [NotifyCanExecuteChangedFor(nameof(AllowOnceCommand), nameof(AllowForFolderCommand))]
    private FolderContext? _context;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _problem;

    [ObservableProperty]
    private bool _showsExactText;

    /// <summary>
    /// True while AllowForFolderAsync writes the permission; it disables choosing a level, both
    /// allow commands and cancel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChooseLevel), nameof(CanChooseText))]
    [NotifyCanExecuteChangedFor(nameof(AllowOnceCommand), nameof(AllowForFolderCommand), nameof(CancelCommand))]
    private bool _isSaving;

    /// <summary>
    /// This overload runs the link-following check on the calling thread, and that check reads the
    /// disk.
    /// </summary>
    public WhatWillBeSentViewModel(
        string folder, string folderName, AiProviderKind providerKind, string provider, string model,
        string home, IFolderContextService contexts, AiFolderPermissions permissions,
        FolderContextOptions? options = null, Func<DateTimeOffset>? now = null)
        : this(folder, folderName, providerKind, provider, model,
               contexts, permissions, options, now, new BroadCheck(BroadFolderThroughLinks(folder, home)))
    {
    }

    /// <summary>
    /// Checks the folder on a worker, following its links there, and then creates the dialog.
    /// Nothing is sent by this.
    /// </summary>
    public static async Task<WhatWillBeSentViewModel> CreateAsync(
        string folder, string folderName, AiProviderKind providerKind, string provider, string model,
        string home, IFolderContextService contexts, AiFolderPermissions permissions,
        FolderContextOptions? options = null, Func<DateTimeOffset>? now = null)
    {
        // Following links touches the file system, so it runs off the calling thread before the
        // dialog exists.
        string? broad = await Task.Run(() => BroadFolderThroughLinks(folder, home));
        return new WhatWillBeSentViewModel(
            folder, folderName, providerKind, provider, model,
            contexts, permissions, options, now, new BroadCheck(broad));
    }

    private WhatWillBeSentViewModel(
        string folder, string folderName, AiProviderKind providerKind, string provider, string model,
        IFolderContextService contexts, AiFolderPermissions permissions,
        FolderContextOptions? options, Func<DateTimeOffset>? now, BroadCheck broad)
    {
        Folder = folder;
        FolderName = folderName;
        ProviderKind = providerKind;
        Provider = provider;
        Model = model;
        _contexts = contexts;
        _permissions = permissions;
        _now = now ?? (() => DateTimeOffset.Now);
        // Without options the dialog starts from names only.
        _options = options ?? new FolderContextOptions(FolderContextLevel.NamesOnly, false, 3, 2000, 20480, 409600);
        BroadFolder = broad.Kind;
        // A broad folder overrides the configured level; the field is set directly, so
        // OnLevelChanged does not run and the caller must call LoadAsync for the first build.
        _level = BroadFolder is null ? _options.Level : FolderContextLevel.NamesOnly;
    }

    public string Folder { get; }
    public string FolderName { get; }
    public AiProviderKind ProviderKind { get; }
    public string Provider { get; }
    public string Model { get; }

    public string Heading => $"Ask {Provider} about “{FolderName}”";
    public string Intro =>
        $"When you ask, this goes to {Provider} ({Model}) with your question. Nothing is sent before that, and nothing to TorleVan.";

    // Too broad to send as text, but not refused: the question can be about renaming or folder
    // structure, which are names. Saying why is what keeps this from looking like a broken button.

    public string? BroadFolder { get; }
    public bool CanSendText => BroadFolder is null;

    public string? BroadFolderNote => BroadFolder is null
        ? null
        : "This is " + BroadFolder + ", so only names can be sent. To send the text of documents, ask about a folder"
          + " inside it. Names can be personal too.";

    public string? ProviderWarning =>
        ProviderKind == AiProviderKind.Gemini
        ? "If your Gemini key is on the free tier, Google may use what you send to improve its products." : null;

    /// <summary>
    /// Two options for one choice: setting either to false does nothing, and neither changes the
    /// level while the choice is being saved.
    /// </summary>
    public bool SendsNamesOnly
    {
        get => Level == FolderContextLevel.NamesOnly;
        // Only a true value acts, so a view that clears the other option when one is picked cannot
        // change the level twice.
        set { if (value && !IsSaving) Level = FolderContextLevel.NamesOnly; }
    }

    public bool SendsText
    {
        get => Level == FolderContextLevel.NamesAndText;
        // Guarded by CanChooseText, so a broad folder can never be switched to sending text.
        set { if (value && CanChooseText) Level = FolderContextLevel.NamesAndText; }
    }

    public string Summary
    {
        get
        {
            // Empty rather than a loading message once loading ends without a context, as after a
            // problem.
            if (Context is not { } context) return IsLoading ? "Reading the folder…" : "";

            // For example, 12 items at NamesAndText with 3 text files gives "12 names, text of 3
            // files", then size and token estimate joined by middle dots.
            string names = Count(context.Items.Count, "name", "names");
            string text = context.Level == FolderContextLevel.NamesAndText
                ? names + ", text of " + Count(context.TextFileCount, "file", "files")
                : names;
            string tokens = context.EstimatedTokens.ToString("N0", CultureInfo.CurrentCulture);
            return $"{text} · {ByteSizeFormatter.Format(context.Bytes)} · about {tokens} tokens";
        }
    }

    /// <summary>The files whose text is sent, and whether each was cut short.</summary>
    public IReadOnlyList<WhatWillBeSentRow> TextFiles
    {
        get
        {
            if (Context is not { } context) return [];
            // Built anew on every read; HasTextFiles and Rows each read it again.
            return context.Items
                .Where(i => i.HasText)
                .Select(i => new WhatWillBeSentRow(
                    i.RelativePath,
                    i.TextCut ? "the first " + ByteSizeFormatter.Format(_options.MaxTextBytesPerFile) + " only" : ""))
                .ToList();
        }
    }

    public bool HasTextFiles => TextFiles.Count > 0;

    public IReadOnlyList<WhatWillBeSentRow> LeftOut
    {
        get
        {
            if (Context is not { } context) return [];
            return context.LeftOut
                .Select(o => new WhatWillBeSentRow(o.RelativePath.Length == 0 ? FolderName : o.RelativePath, Reason(o)))
                .ToList();
        }
    }

    /// <summary>
    /// With no context the comparison is against null and yields false.
    /// </summary>
    public bool HasLeftOut => Context?.LeftOut.Count > 0;

    /// <summary>
    /// False before the folder is read, so an empty list only counts as nothing listed after a
    /// build.
    /// </summary>
    public bool NothingListed => Context is not null && Rows.Count == 0;

    public IReadOnlyList<WhatWillBeSentRow> Rows
    {
        get
        {
            // A heading row, marked by the third argument, precedes each non-empty group; 2 text
            // files and 1 omission give 5 rows.
            var rows = new List<WhatWillBeSentRow>();
            var text = TextFiles;
            if (text.Count > 0)
            {
                rows.Add(new WhatWillBeSentRow("Text sent from " + Count(text.Count, "file", "files"), "", true));
                rows.AddRange(text);
            }

            var left = LeftOut;
            if (left.Count > 0)
            {
                rows.Add(new WhatWillBeSentRow(
                    "Left out (" + left.Count.ToString("N0", CultureInfo.CurrentCulture) + ")", "", true));
                rows.AddRange(left);
            }

            return rows;
        }
    }

    public string? NotListedText
    {
        get
        {
            // Null unless a context exists and some items went past the entry limit.
            if (Context is not { NotListed: > 0 } context) return null;
            // With NotListed of 1 this reads "At least 1 more item isn't listed".
            return $"At least {Count(context.NotListed, "more item isn't", "more items aren't")} listed:"
                   + " over the limit of " + _options.MaxEntries.ToString("N0", CultureInfo.CurrentCulture)
                   + ". To include everything, ask about a smaller folder inside it.";
        }
    }

    /// <summary>The exact text that would be sent, or empty before the folder has been read.</summary>
    public string ExactText => Context?.Text ?? "";

    /// <summary>What was chosen when the dialog closed.</summary>
    public WhatWillBeSentChoice Choice { get; private set; }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// The task is discarded; LoadAsync handles its own expected failures and drops results of
    /// builds that were superseded.
    /// </summary>
    partial void OnLevelChanged(FolderContextLevel value) => _ = LoadAsync();

    public async Task LoadAsync()
    {
        if (_disposed) return;
        // Cancelling the earlier build stops it from filling Context after the level has moved on.
        _building?.Cancel();
        _building = new CancellationTokenSource();
        // Kept locally so the checks after the await can tell whether a newer load has replaced
        // this one.
        var building = _building;

        // Clearing the context empties the lists and disables the allow commands while the new
        // build runs.
        Context = null;
        Problem = null;
        IsLoading = true;
        // Summary depends on IsLoading, which is not among its notified sources, so it is raised
        // by hand.
        OnPropertyChanged(nameof(Summary));

        try
        {
            // The options are copied with the current level; the shared options are left
            // unchanged.
            var built = await _contexts.BuildAsync(Folder, _options with { Level = Level }, building.Token);

            // Built for a level the viewmodel has since left would put words on the wrong screen.
            if (building.IsCancellationRequested || !ReferenceEquals(_building, building)) return;
            Context = built;
        }
        catch (OperationCanceledException) when (building.IsCancellationRequested || !ReferenceEquals(_building, building))
        {
            return;
        }
        catch (Exception e) when (e is DirectoryNotFoundException or UnauthorizedAccessException or IOException)
        {
            if (building.IsCancellationRequested || !ReferenceEquals(_building, building)) return;
            // DirectoryNotFoundException is also an IOException, so it is tested first to give the
            // gone-folder message.
            Problem = e is DirectoryNotFoundException
                ? "“" + FolderName + "” is no longer there. Choose another folder."
                : "TorleVan can't read “" + FolderName + "”. Check that you have permission to open it, then try again.";
        }

        // Only the latest load ends the loading state; a superseded one leaves that to the load
        // that replaced it.
        if (ReferenceEquals(_building, building))
        {
            IsLoading = false;
            OnPropertyChanged(nameof(Summary));
        }
    }

    private bool CanAllow() => Context is not null && !IsSaving;

    [RelayCommand(CanExecute = nameof(CanAllow))]
    private void AllowOnce() => Close(WhatWillBeSentChoice.AllowOnce);

    [RelayCommand(CanExecute = nameof(CanAllow))]
    private async Task AllowForFolderAsync()
    {
        // Set before the await so the commands are disabled and a second click cannot start
        // another save.
        IsSaving = true;
        // The level is taken from the built context, the one whose contents the user saw, not from
        // Level, which may differ while a rebuild runs.
        var level = Context!.Level;
        try { await _permissions.AllowAsync(Folder, level, _now()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The dialog stays open after a failed save, so allowing once or retrying remains
            // possible.
            IsSaving = false;
            Problem = "TorleVan couldn't remember this folder. You can still allow it once, or try again.";
            return;
        }

        Close(WhatWillBeSentChoice.AllowForFolder);
    }

    public bool CanChooseLevel => !IsSaving;
    public bool CanChooseText => CanSendText && !IsSaving;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => Close(WhatWillBeSentChoice.Cancel);

    private bool CanCancel() => !IsSaving;

    [RelayCommand]
    private void ToggleExactText() => ShowsExactText = !ShowsExactText;

    private void Close(WhatWillBeSentChoice choice)
    {
        if (_closed) return;
        _closed = true;
        Choice = choice;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Blocks any later LoadAsync; cancelling makes a pending build discard its result.
        _disposed = true;
        _building?.Cancel();
        _building = null;
    }

    public static string Reason(FolderContextOmission omission)
    {
        // An empty path with a private-folder reason means the chosen folder itself lies inside a
        // private folder.
        if (omission.RelativePath.Length == 0 && omission.Reason == FolderContextLeftOut.PrivateFolder)
            return "inside a private folder (such as .ssh or .git): names only";
        return omission.Reason switch
        {
            FolderContextLeftOut.Hidden => "hidden",
            FolderContextLeftOut.PrivateFolder => "private folder: its name only",
            FolderContextLeftOut.SecretName => "may hold a password or key: its name only",
            FolderContextLeftOut.SecretContent => "holds something like a key: its name only",
            FolderContextLeftOut.Link => "a link: its name only, never followed",
            FolderContextLeftOut.CloudOnly => "not downloaded: its name only",
            FolderContextLeftOut.Unreadable => "can't be read",
            FolderContextLeftOut.TooDeep => "too deep: its contents aren't included",
            FolderContextLeftOut.TooLarge => "over the size limit: its name only",
            FolderContextLeftOut.OverTextLimit => "too large to read: its name only",
            FolderContextLeftOut.OtherDisk => "on another disk or server: its contents aren't included",
            _ => "left out",
        };
    }

    /// <summary>
    /// Why the folder is too broad to send as text, or null if it is not. Only the path is
    /// checked; nothing on disk is read.
    /// </summary>
    public static string? BroadFolderKind(string folder, string home)
    {
        string path, homePath;
        // Trailing separators are removed so "/Users/" compares equal to "/Users".
        try { path = Trim(Path.GetFullPath(folder)); homePath = Trim(Path.GetFullPath(home)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved is reported as broad, which limits sending to names.
            return "a folder that can't be checked";
        }

        // On macOS the data volume is also reachable under /System/Volumes/Data; the path is
        // compared as if it were spelled from the root.
        const string data = "/System/Volumes/Data";
        // For example "/System/Volumes/Data/Users" becomes "/Users" and then matches the
        // every-user check below.
        if (path.StartsWith(data + "/", StringComparison.OrdinalIgnoreCase))
            path = path[data.Length..];
        else if (Same(path, data))
            return "a whole disk";

        if (Same(path, homePath)) return "your home folder";

        // The root of a drive or of the file system.
        string? root = Path.GetPathRoot(path);
        // A root such as "C:\" trims to "C:"; "/" trims to nothing, so Trim keeps it as "/".
        if (root is { Length: > 0 } && Same(path, Trim(root))) return "a whole disk";

        string parent = Trim(Path.GetDirectoryName(path) ?? "");
        // Matches an eight-character path with a drive letter, colon and separator, such as
        // "C:\Users", checked case-insensitively below.
        bool drive = path.Length == 8 && path[1] == ':' && path[2] is '/' or '\\';
        if (drive && path[3..].Equals("Users", StringComparison.OrdinalIgnoreCase)
            || IsAny(path, "/Users", "/home", "/Volumes", "/media", "/mnt", "/run/media")
            || IsAny(parent, "/Volumes", "/mnt", "/media", "/run/media")
            || IsAny(Trim(Path.GetDirectoryName(parent) ?? ""), "/media", "/run/media"))
        {
            return "a whole disk or the folder of every user";
        }

        // The folders in the home folder where apps keep their settings.
        if (IsAny(path, Path.Combine(homePath, "Library"), Path.Combine(homePath, "AppData"),
            Path.Combine(homePath, "AppData", "Roaming"), Path.Combine(homePath, "AppData", "Local"),
            Path.Combine(homePath, ".config"), Path.Combine(homePath, ".local")))
        {
            return "a folder of settings and app data";
        }

        return null;
    }

    /// <summary>
    /// The same check, and when the path as typed says nothing, the check again on the folder
    /// with its links followed.
    /// </summary>
    public static string? BroadFolderThroughLinks(string folder, string home)
    {
        string? kind = BroadFolderKind(folder, home);
        if (kind is null)
        {
            // A folder whose links cannot be resolved is not reported as broad here.
            string? real = RealFolder(folder);
            if (real is null) return null;
            // The home folder is resolved too, so both sides are compared after links are
            // followed; if it cannot be resolved it is used as given.
            kind = BroadFolderKind(real, RealFolder(home) ?? home);
        }

        return kind;
    }

    /// <summary>The folder as the operating system resolves it, or null if it cannot be read.</summary>
    public static string? RealFolder(string folder) => RealFolder(folder, 0);

    private static string? RealFolder(string folder, int hops)
    {
        // A chain of more than 40 links, as a loop would produce, gives null.
        if (hops > 40) return null;

        // Each segment is checked in turn; a link is resolved against the folder that holds it and
        // the rest of the path is joined onto its target.
        string joined;
        try
        {
            joined = Path.GetFullPath(folder);
            string root = Path.GetPathRoot(joined) ?? "";
            // The path after its root is split on both separators, dropping empty segments.
            string[] parts = joined[root.Length..].Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
            string path = root;
            for (int i = 0; i < parts.Length; i++)
            {
                string step = Path.Combine(path, parts[i]);
                // LinkTarget is null for an entry that is not a link; a relative target is
                // resolved against the folder holding the link.
                if (new FileInfo(step).LinkTarget is { } target)
                    return RealFolder(
                        Path.Combine([Path.GetFullPath(target, path), .. parts[(i + 1)..]]), hops + 1);
                path = step;
            }

            joined = path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                     or ArgumentException or NotSupportedException)
        {
            return null;
        }

        return joined;
    }


    /// <summary>
    /// Each candidate is trimmed before comparing; the path itself is expected already trimmed.
    /// </summary>
    private static bool IsAny(string path, params string[] folders)
        => folders.Any(f => Same(path, Trim(f)));

    private static string Trim(string path)
    {
        // Falls back to the original when only separators remain, so a root like "/" survives.
        string inner = path.TrimEnd('/', '\\');
        return inner.Length > 0 ? inner : path;
    }

    private static bool Same(string a, string b)
        => a.Replace('\\', '/').Equals(b.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the singular only for exactly 1, with digit grouping from the current culture.
    /// </summary>
    private static string Count(int n, string one, string many)
        => n.ToString("N0", CultureInfo.CurrentCulture) + " " + (n == 1 ? one : many);

    /// <summary>Whether the folder is too broad to send as text.</summary>
    private readonly record struct BroadCheck(string? Kind);
}
