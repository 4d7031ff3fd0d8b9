using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Input;
using Avalonia.Controls;

namespace TorleVan.Desktop.Platform.MacOS;

/// <summary>
/// The Go menu of Apple's Finder: Back, Forward, Enclosing Folder,
/// the same list of places the sidebar shows, Go to Folder… and
/// Connect to Server….
/// </summary>
public static class GoMenu
{
    /// <summary>
    /// Everything the menu can hold, in order.
    /// A null entry is a separator.
    /// </summary>
    public static IReadOnlyList<GoItem?> Items { get; } =
    [
        new(GoAction.Back),
        new(GoAction.Forward),
        new(GoAction.EnclosingFolder),
        null,
        .. from entry in PlatformUi.FinderPlaceGestures
           select (GoItem?)new GoItem(GoAction.Place, entry.Place),
        null,
        new(GoAction.GoToFolder),
        new(GoAction.ConnectToServer),
    ];

    /// <summary>
    /// A fresh menu. Each entry asks the target for the window to act on when
    /// it is picked. Entries start disabled and are switched on or off each
    /// time the menu raises NeedsUpdate, before it shows.
    /// </summary>
    public static NativeMenu Create(Func<GoTarget> target)
    {
        NativeMenu menu = new();
        List<(GoItem Item, NativeMenuItem Title)> titles = [];
        foreach (GoItem? item in Items)
        {
            // A null entry in Items marks where a separator goes.
            if (item is not GoItem go)
            {
                menu.Add(new NativeMenuItemSeparator());
                continue;
            }
            // Titles and gestures are fixed at creation; only IsEnabled changes afterwards.
            NativeMenuItem title = new(HeaderFor(go))
            {
                Gesture = GestureFor(go),
                IsEnabled = false, // switched on at the list's opening
            };
            // The target is asked again on each click rather than captured at creation, so a menu
            // built once follows whichever window is active when the entry is picked.
            title.Click += (_, _) => Do(go, target());
            titles.Add((go, title));
            menu.Add(title);
        }
        // Only non-separator entries were recorded in titles, so separators are never touched
        // here.
        menu.NeedsUpdate += (_, _) =>
        {
            // Asked once per update so every entry is judged against the same window and typing
            // state.
            GoTarget answering = target();
            foreach ((GoItem go, NativeMenuItem title) in titles)
                title.IsEnabled = CanDo(go, answering);
        };
        return menu;
    }

    /// <summary>
    /// Would the entry do anything right now?
    ///
    /// The target needs commands, the entry must act in the current typing
    /// state, its command must be able to run, and a place must be one the
    /// target has.
    /// </summary>
    public static bool CanDo(GoItem item, GoTarget target)
    {
        GoCommands? commands = target.Commands;
        // Without commands there is nothing to run, so every entry is off.
        if (commands is null || !ActsWhileTyping(item, target.Typing))
            return false;

        (ICommand command, object? data) = CommandFor(item, commands);
        // A place entry also needs the target to have that place; CanExecute alone is not enough,
        // since GoToPlace is one command shared by every place.
        return command.CanExecute(data)
            && (item.Action != GoAction.Place || commands.HasPlace(item.Place));
    }

    /// <summary>
    /// Runs the entry's command, if it can run right now.
    /// </summary>
    public static void Do(GoItem item, GoTarget target)
    {
        // The same check as the menu uses, run again at click time, because the window or typing
        // state may have changed since NeedsUpdate ran.
        if (!CanDo(item, target))
            return;
        (ICommand command, object? data) = CommandFor(item, target.Commands!);
        command.Execute(data);
    }

    /// <summary>
    /// Does the entry make sense while text is being typed into a field?
    /// Places follow the place rule, Connect to Server always acts, and the
    /// rest follow the window key they stand for.
    /// </summary>
    public static bool ActsWhileTyping(GoItem item, Typing typing) => item.Action switch
    {
        GoAction.Place => PlatformUi.GoesToPlaceWhileTyping(typing),
        GoAction.ConnectToServer => true,
        _ => WindowKeyFor(item) is { } key && PlatformUi.ActsWhileTyping(key, typing,
            GestureFor(item)?.KeyModifiers ?? KeyModifiers.None),
    };

    /// <summary>
    /// The window key the entry stands for, if any.
    /// </summary>
    public static WindowKey? WindowKeyFor(GoItem item) => item.Action switch
    {
        GoAction.Back => WindowKey.Back,
        GoAction.Forward => WindowKey.Forward,
        GoAction.EnclosingFolder => WindowKey.Up,
        GoAction.GoToFolder => WindowKey.EditAddress,
        _ => null,
    };

    /// <summary>
    /// The entry's Finder gesture.
    /// </summary>
    public static KeyGesture GestureFor(GoItem item) => item.Action switch
    {
        GoAction.Back => PlatformUi.FinderBackGesture,
        GoAction.Forward => PlatformUi.FinderForwardGesture,
        GoAction.EnclosingFolder => PlatformUi.FinderEnclosingFolderGesture,
        GoAction.Place => PlatformUi.FinderPlaceGestures.First(entry => entry.Place == item.Place).Gesture,
        GoAction.GoToFolder => PlatformUi.FinderGoToFolderGesture,
        _ => PlatformUi.ConnectToServerGesture,
    };

    /// <summary>
    /// The entry's title in the menu; a place is named the way the sidebar
    /// names it.
    /// </summary>
    public static string HeaderFor(GoItem item) => item.Action switch
    {
        GoAction.Back => PlatformUi.BackHeader,
        GoAction.Forward => PlatformUi.ForwardHeader,
        GoAction.EnclosingFolder => PlatformUi.EnclosingFolderHeader,
        GoAction.Place => PlatformUi.PlaceHeader(item.Place),
        GoAction.GoToFolder => PlatformUi.GoToFolderHeader,
        _ => PlatformUi.ConnectToServerHeader,
    };

    /// <summary>
    /// The command the entry carries, with its data.
    /// </summary>
    static (ICommand Command, object? Data) CommandFor(GoItem item, GoCommands commands) => item.Action switch
    {
        GoAction.Back => (commands.Back, null),
        GoAction.Forward => (commands.Forward, null),
        GoAction.EnclosingFolder => (commands.Up, null),
        GoAction.Place => (commands.GoToPlace, item.Place),
        GoAction.GoToFolder => (commands.GoToFolder, null),
        _ => (commands.ConnectToServer, null),
    };
}
