using System.IO.Abstractions;
using System.Text;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure.Ai.Context;

public sealed partial class FolderContextService
{
    // The walk: the folder's items level by level, so a cut listing keeps the nearest ones,
    // then, when text is asked for, the start of each readable file in listing order until
    // the total budget is spent.
    private FolderContext Build(string folder, FolderContextOptions options, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(folder);
        var items = new List<FolderContextItem>();
        var leftOut = new List<FolderContextOmission>();
        var candidates = new List<Candidate>();
        var notListed = 0;

        // Inside a private folder (a .ssh, a .git) only names go, whatever was asked.
        var level = options.Level;
        if (InPrivateFolder(root))
        {
            level = FolderContextLevel.NamesOnly;
            leftOut.Add(new FolderContextOmission("", FolderContextLeftOut.PrivateFolder));
        }
        var readsText = level == FolderContextLevel.NamesAndText;
        var realRoot = RealPaths.OfFolder(root, false);
        var rootMount = mountOf?.Invoke(root);

        var pending = new Queue<(IDirectoryInfo Directory, string Relative, int Depth)>();
        pending.Enqueue((fileSystem.DirectoryInfo.New(root), "", 1));
        while (pending.TryDequeue(out var next))
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<IFileSystemInfo> entries;
            try
            {
                entries = List(next.Directory);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                leftOut.Add(new FolderContextOmission(next.Relative, FolderContextLeftOut.Unreadable));
                continue;
            }

            foreach (var info in entries)
            {
                var relative = next.Relative.Length == 0 ? info.Name : next.Relative + "/" + info.Name;
                if (!options.IncludeHidden && IsHidden(info))
                {
                    leftOut.Add(new FolderContextOmission(relative, FolderContextLeftOut.Hidden));
                    continue;
                }
                if (items.Count >= options.MaxEntries)
                {
                    notListed++;
                    continue;
                }

                var isLink = info.LinkTarget is not null
                        || (info.Attributes & System.IO.FileAttributes.ReparsePoint) != 0;
                var isDirectory = (info.Attributes & System.IO.FileAttributes.Directory) != 0;
                var package = isDirectory && !isLink && IsPackage(info);
                var item = new FolderContextItem(items.Count + 1, relative, info.FullName,
                        isDirectory && !package, isLink,
                        isDirectory || isLink ? 0 : SafeLength(info), SafeDate(info),
                        isLink ? "" : KindOf(info, isDirectory, package) ?? "",
                        TagsOf(info, isLink));
                items.Add(item);

                if (isLink)
                {
                    // A linked folder would have been listed; a linked file only loses its text.
                    if (isDirectory || readsText)
                        leftOut.Add(new FolderContextOmission(relative, FolderContextLeftOut.Link));
                }
                else if (item.IsFolder)
                {
                    var directory = (IDirectoryInfo)info;
                    FolderContextLeftOut? reason =
                        SecretRules.IsPrivateFolder(info.Name) ? FolderContextLeftOut.PrivateFolder
                        : SecretRules.IsSecretName(info.Name, next.Directory.Name) ? FolderContextLeftOut.SecretName
                        : rootMount is not null && !OnMount(info.FullName, rootMount, mountOf!, out var known)
                            ? (known ? FolderContextLeftOut.OtherDisk : FolderContextLeftOut.Unreadable)
                        : null;
                    if (reason is null && next.Depth >= options.MaxDepth)
                    {
                        // An empty folder at the limit hides nothing.
                        if (!HasContents(directory, options.IncludeHidden))
                            continue;
                        reason = FolderContextLeftOut.TooDeep;
                    }
                    if (reason is null && !IsStillInside(directory, realRoot))
                        reason = FolderContextLeftOut.Link;

                    if (reason is { } why)
                        leftOut.Add(new FolderContextOmission(relative, why));
                    else
                        pending.Enqueue((directory, relative, next.Depth + 1));
                }
                else if (readsText && !package)
                {
                    if (SecretRules.IsSecretName(info.Name, next.Directory.Name))
                        leftOut.Add(new FolderContextOmission(relative, FolderContextLeftOut.SecretName));
                    else
                        candidates.Add(new Candidate(item));
                }
            }
        }

        var text = new StringBuilder();
        WriteList(text, FolderName(root), items, notListed, level);
        var budget = options.MaxTotalBytes - Encoding.UTF8.GetByteCount(text.ToString());
        var boundary = readsText ? NewBoundary() : "";
        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = candidate.Item;
            var room = Math.Min(options.MaxTextBytesPerFile, budget - BlockFraming(item.Number, boundary));
            if (room < (DocumentText.CanExtract(ExtensionOf(item.RelativePath)) ? MinDocumentRoom : 1))
            {
                leftOut.Add(new FolderContextOmission(item.RelativePath, FolderContextLeftOut.OverTextLimit));
                continue;
            }

            var read = ReadText(item.RelativePath, realRoot ?? root, room, out var cut, cancellationToken);
            if (read.Reason is { } reason)
            {
                leftOut.Add(new FolderContextOmission(item.RelativePath, reason));
                continue;
            }
            if (read.Text is not { Length: > 0 } body)
                continue;

            var block = $"<<<f{item.Number} {boundary}\n{body}\n{boundary} f{item.Number}>>>"
                    + (cut ? " (only the start of the file)" : "") + "\n";
            text.Append(block);
            budget -= Encoding.UTF8.GetByteCount(block);
            items[item.Number - 1] = item with { HasText = true, TextCut = cut };
        }

        var sent = text.ToString();
        return new FolderContext
        {
            Folder = root,
            Level = level,
            Items = items,
            LeftOut = leftOut,
            NotListed = notListed,
            Text = sent,
            Bytes = Encoding.UTF8.GetByteCount(sent),
        };
    }
}
