/*
 * Names the four block kinds: paragraph, heading, list item and code.
 */
namespace TorleVan.ViewModels;

public enum AskBlockKind
{
    Paragraph,
    Heading,
    ListItem,
    Code,
}
