/*
 * Lists the outcomes a drop can have: none, copy or move.
 */
namespace TorleVan.ViewModels;

public enum DropAction
{
    None,
    Copy,
    Move,
}
