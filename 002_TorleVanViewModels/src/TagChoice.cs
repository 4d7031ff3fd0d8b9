namespace TorleVan.ViewModels;

using TorleVan.Core.Models;

/// <summary>One label in a colour's submenu of the Tag menu.</summary>
public sealed record TagChoice(TagColor Color, string Name, bool IsOn);
