using System.Text;
using System.Text.RegularExpressions;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;

namespace TorleVan.Infrastructure;

/// <summary>
/// Opens a text file for the preview's editor and writes it back in the encoding, byte-order mark
/// and line endings it was read with.
/// </summary>
public sealed class TextFileService : ITextFileService
{
    public Task<TextDocument> LoadAsync(string path, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            var written = File.GetLastWriteTimeUtc(path);
            var bytes = File.ReadAllBytes(path);
            // Null bytes without a UTF-16 mark are binary, and bytes that don't decode would be
            // lost on saving: neither is edited as text.
            if (bytes.AsSpan().Contains((byte)0) && !TextFiles.HasUtf16Mark(bytes)) return TextDocument.NonText;
            string text;
            try { text = TextFiles.EncodingOf(bytes, strict: true, out var mark).GetString(bytes, mark, bytes.Length - mark); }
            catch (DecoderFallbackException) { return TextDocument.NonText; }

            var newLine = text.Contains("\r\n") ? "\r\n"
                : text.Contains('\n') ? "\n"
                : text.Contains('\r') ? "\r"
                : Environment.NewLine;
            return new TextDocument(path, text, TextFiles.EncodingOf(bytes, strict: false, out _), newLine, written);
        }, cancellationToken);

    /// <summary>
    /// Throws an IOException, which the pane shows, when the file changed on disk since it was
    /// read, so neither edit is lost without the user knowing.
    /// </summary>
    public Task<TextDocument> SaveAsync(TextDocument document, string text) =>
        Task.Run(() =>
        {
            if (ReferenceEquals(document, TextDocument.NonText))
                throw new IOException("This file can't be edited as text.");
            if (File.GetLastWriteTimeUtc(document.Path) != document.LastWriteTimeUtc)
                throw new IOException($"{Path.GetFileName(document.Path)} was changed on disk since it was opened. Cancel to see it as it is now.");

            var normalized = Regex.Replace(text, "\r\n|\r|\n", document.NewLine);
            var preamble = document.Encoding.GetPreamble();
            var bytes = new byte[preamble.Length + document.Encoding.GetByteCount(normalized)];
            preamble.CopyTo(bytes, 0);
            document.Encoding.GetBytes(normalized, 0, normalized.Length, bytes, preamble.Length);
            File.WriteAllBytes(document.Path, bytes);
            return document with { Text = normalized, LastWriteTimeUtc = File.GetLastWriteTimeUtc(document.Path) };
        });
}
