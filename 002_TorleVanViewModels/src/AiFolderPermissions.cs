using TorleVan.Core.Models;
using TorleVan.Core.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TorleVan.ViewModels;

// The folders the user has agreed may be sent to a provider, persisted between
// launches. Paths are normalized before they are stored and compared, and a
// damaged saved entry is ignored rather than honoured.
public sealed class AiFolderPermissions
{
    private readonly ISettingsService _settings;
    private readonly Func<string, string> _folderId;

    // $HOME, injected rather than read from the environment. May be null, which
    // skips the check for folders reached through links.
    private readonly string? _home;

    public AiFolderPermissions(ISettingsService settings, Func<string, string> folderId, string? home = null)
    {
        _settings = settings;
        _folderId = folderId;
        _home = home;
    }

    public event EventHandler? Changed;

    public IReadOnlyList<AiAllowedFolder> Folders => Saved(_settings.Load()).ToList();

    // The settings file is user data: an entry with an undefined level or a
    // path that isn't a usable absolute path is dropped.
    private static IEnumerable<AiAllowedFolder> Saved(AppSettings saved) =>
        (saved.AiAllowedFolders ?? Array.Empty<AiAllowedFolder>())
            .Where(f => f is not null
                && Enum.IsDefined(f.Level)
                && Normalizes(f.Path));

    // A permission can only concern an absolute location that the OS accepts.
    private static bool Normalizes(string path)
    {
        // Relative paths are rejected before GetFullPath could resolve them against the current
        // directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;

        try
        {
            Path.GetFullPath(path);
            // A null character is rejected even when GetFullPath accepted the path.
            return !path.Contains('\0');
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    // Whether a saved permission covers this folder at this level: it must be
    // at least as broad, above folder level the folder must not lead to a
    // broad folder through links, and the folder's identity must still match
    // the one recorded, where one was.
    public async Task<bool> CoversAsync(string folder, FolderContextLevel level)
    {
        var permitted = Find(folder);
        // The level values are ordered from narrow to broad, so a lower saved level cannot cover a
        // broader request.
        if (permitted is null || permitted.Level < level)
            return false;

        if (level > FolderContextLevel.NamesOnly && _home is not null
            && await Task.Run(() => WhatWillBeSentViewModel.BroadFolderThroughLinks(folder, _home)) is not null)
            return false;

        // The identity is taken from the normalized path, the same form that AllowAsync records.
        var onScreen = await Task.Run(() => _folderId(Normalize(folder)));

        // An entry saved without a FolderId is matched on its path alone.
        return permitted.FolderId is null || permitted.FolderId == onScreen;
    }

    // The saved permission for this location, if there is one. A malformed
    // path reads as "not permitted".
    public AiAllowedFolder? Find(string folder)
    {
        // A path that fails Normalizes yields null instead of throwing from the path comparison.
        return Normalizes(folder)
            ? Saved(_settings.Load()).FirstOrDefault(f => IsSamePath(f.Path, folder))
            : null;
    }

    // FolderId resolved off the UI thread.
    public async Task AllowAsync(string folder, FolderContextLevel level, DateTimeOffset now)
    {
        var path = Normalize(folder);
        var id = await Task.Run(() => _folderId(path));

        var saved = _settings.Load();
        _settings.Save(saved with
        {
            AiAllowedFolders =
                Saved(saved).Where(f => !IsSamePath(f.Path, folder))
                    .Append(new AiAllowedFolder(path, level, now, id))
                    .ToList(),
        });

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Forget(string folder)
    {
        var saved = _settings.Load();
        // Nothing is written and no event is raised when there is nothing to remove.
        if (Saved(saved).All(f => !IsSamePath(f.Path, folder))) return;

        _settings.Save(saved with
        {
            AiAllowedFolders = Saved(saved).Where(f => !IsSamePath(f.Path, folder)).ToList(),
        });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // Full path without trailing separators, except for a root.
    private static string Normalize(string path)
    {
        var full = Path.GetFullPath(path);
        var normalized = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For example, "/a/b/" gives "/a/b". "/" trims to "" and "C:\" trims to "C:", so both keep
        // the full root.
        return normalized.Length == 0 || normalized.EndsWith(':') ? full : normalized;
    }

    // Linux paths are case-sensitive; the others are compared ignoring case.
    private static bool IsSamePath(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), OperatingSystem.IsLinux()
            ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
}
