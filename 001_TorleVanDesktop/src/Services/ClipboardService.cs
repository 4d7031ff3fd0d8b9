using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Services;

/// <summary>
/// The system clipboard, through Avalonia's: files as file items, text for Copy as path. On Linux
/// the files also go as <c>x-special/gnome-copied-files</c>, whose first line says "cut" or
/// "copy", the mark other Linux file managers read so that a paste there moves what was cut.
/// </summary>
/// <param name="topLevel">The window whose clipboard and storage provider are used; null when none is open.</param>
internal sealed class ClipboardService(Func<TopLevel?> topLevel) : IClipboardService
{
    private static readonly DataFormat<byte[]> CopiedFiles = DataFormat.CreateBytesPlatformFormat("x-special/gnome-copied-files");

    private IClipboard? Clipboard => topLevel()?.Clipboard;

    public async Task SetFilesAsync(IReadOnlyList<string> paths, bool isCut = false)
    {
        if (topLevel() is not { Clipboard: { } clipboard } window) return;
        var data = new DataTransfer();
        foreach (var item in await StorageItems.FromPathsAsync(window.StorageProvider, paths))
            data.Add(DataTransferItem.CreateFile(item));
        if (OperatingSystem.IsLinux())
        {
            var list = paths.Select(path => new Uri(path).AbsoluteUri).Prepend(isCut ? "cut" : "copy");
            data.Add(DataTransferItem.Create(CopiedFiles, Encoding.UTF8.GetBytes(string.Join('\n', list))));
        }
        await clipboard.SetDataAsync(data);
    }

    public async Task<IReadOnlyList<string>> GetFilesAsync()
        => Clipboard is { } clipboard && await clipboard.TryGetFilesAsync() is { } items
            ? items.Select(item => item.TryGetLocalPath()).OfType<string>().ToList()
            : [];

    /// <summary>Only the Linux mark can say so; files cut in this app are remembered by FileClipboard as well.</summary>
    public async Task<bool> AreFilesCutAsync()
        => OperatingSystem.IsLinux() && Clipboard is { } clipboard
            && await clipboard.TryGetValueAsync(CopiedFiles) is { } list
            && Encoding.UTF8.GetString(list).Split('\n')[0].Trim() == "cut";

    public Task ClearAsync() => Clipboard?.ClearAsync() ?? Task.CompletedTask;

    public Task SetTextAsync(string text) => Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;
}
