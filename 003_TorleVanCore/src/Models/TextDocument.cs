using System;
using System.Text;

namespace TorleVan.Core.Models;

/// <summary>
/// a text file's content with the encoding and line ending it uses
/// </summary>
public sealed record TextDocument(string Path, string Text, Encoding Encoding, string NewLine, DateTime LastWriteTimeUtc)
{
    /// <summary>What loading gives for a file that can't be edited safely as text.</summary>
    public static TextDocument NonText { get; } = new("", "", Encoding.UTF8, "\n", DateTime.MinValue);
}
