using System;
using System.Windows.Input;
using TorleVan.Core.Models;
using TorleVan.ViewModels;

namespace TorleVan.Desktop.Platform.MacOS;

/// <summary>The navigation commands of a tab.</summary>
public sealed record GoCommands(
    ICommand Back, ICommand Forward, ICommand Up,
    ICommand GoToPlace, ICommand GoToFolder, ICommand ConnectToServer,
    Func<RootLocationKind, bool> HasPlace)
{
    /// <summary>
    /// Maps a tab's view-model commands in constructor order; special folders serve as places and
    /// address editing serves as go to folder.
    /// </summary>
    public static GoCommands For(MainViewModel tab) => new(
        tab.GoBackCommand, tab.GoForwardCommand, tab.GoUpCommand,
        tab.GoToSpecialFolderCommand, tab.EditAddressCommand, tab.ConnectToServerCommand,
        tab.HasSpecialFolder);
}

/// <summary>The pane a navigation acts on: its commands and its typing target.</summary>
public readonly record struct GoTarget(GoCommands Commands, Typing Typing);

/// <summary>One navigation action, with the place it goes to.</summary>
public readonly record struct GoItem(GoAction Action, RootLocationKind Place = default);

/// <summary>The Go menu's actions; a place names which one in <see cref="GoItem.Place"/>.</summary>
public enum GoAction { Back, Forward, EnclosingFolder, GoToFolder, ConnectToServer, Place }
