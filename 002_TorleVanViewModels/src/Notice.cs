/*
 * Holds a title and a message as one immutable record, compared by value.
 */
namespace TorleVan.ViewModels;

public sealed record Notice(string Title, string Message);
