namespace TorleVan.ViewModels;

/// <summary>
/// One row of the list of what will be sent: a path and a note on it, or a heading.
/// </summary>
public sealed record WhatWillBeSentRow(string Path, string Note, bool IsHeading = false)
{
    /// <summary>
    /// An empty note counts as none, so callers can pass an empty string to omit it.
    /// </summary>
    public bool HasNote => Note.Length > 0;
}
