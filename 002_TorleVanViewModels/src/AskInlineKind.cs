/*
 * Names three inline span kinds: plain text, code and file.
 */
namespace TorleVan.ViewModels;

public enum AskInlineKind
{
    Text,
    Code,
    File,
}
