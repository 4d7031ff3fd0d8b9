namespace TorleVan.ViewModels;

/// <summary>One folder of the path bar: its name, the folder it opens, and whether it is the last.</summary>
public sealed record BreadcrumbSegment(string Name, string FullPath, bool IsLast);

/// <summary>Cuts a path into the folders of the path bar.</summary>
public static class BreadcrumbBuilder
{
    /// <summary>
    /// The folders from the root down to <paramref name="path"/>. Inside <paramref name="namedPlace"/>
    /// the crumbs start at that place, under its own name; otherwise at the root, named by
    /// <paramref name="rootName"/> where it knows the folder. A path that is not rooted, such as a
    /// tag's list, is one crumb.
    /// </summary>
    public static IReadOnlyList<BreadcrumbSegment> Build(string path, Func<string, string?> rootName, (string Path, string Name)? namedPlace)
    {
        List<(string Name, string FullPath)> crumbs = [];
        string rest;
        if (namedPlace is { } place && PathText.IsSameOrInside(path, place.Path))
        {
            crumbs.Add((place.Name, place.Path));
            rest = path.Length > place.Path.Length ? path[place.Path.Length..] : "";
        }
        else if (Path.GetPathRoot(path) is { Length: > 0 } root)
        {
            // "/" stays "/", while "C:\" is shown as "C:".
            string trimmed = root.TrimEnd('/', '\\');
            crumbs.Add((rootName(root) ?? (trimmed.Length > 0 ? trimmed : root), root));
            rest = path[root.Length..];
        }
        else
        {
            crumbs.Add((path, path));
            rest = "";
        }

        string folder = crumbs[0].FullPath;
        foreach (string name in rest.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
        {
            folder = Path.Combine(folder, name);
            crumbs.Add((rootName(folder) ?? name, folder));
        }
        return [.. crumbs.Select((crumb, i) => new BreadcrumbSegment(crumb.Name, crumb.FullPath, i == crumbs.Count - 1))];
    }
}
