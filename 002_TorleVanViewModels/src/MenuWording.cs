using System.Runtime.InteropServices;
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

/// <summary>The wording a shell extension chooses for itself: the same item reads as it
/// does in its own host, in English and every translation, so Explorer's words stay whatever the
/// platform says and the Mac's say "Finder". Every platform difference lives here, beside the words it
/// changes: an AppKit call from the ViewModels layer would tie the one project built for every platform
/// to the one that can use it.</summary>
public static class MenuWording
{
    /// <summary>Whether the host is the Finder: the Mac extension, and the renderer during a
    /// preview.</summary>
    public static bool IsFinder { get; } = OperatingSystem.IsMacOS();

    public const string AskNotInTagList = "Ask AI can't be used in a tag's list. Open a folder to ask about it.";

    /// <summary>The Open With fallback's ask: Finder titles its chooser for the document itself,
    /// where Explorer's is told what it is.</summary>
    public static string ChooseApplicationPrompt(string fileName, string extension) => IsFinder
            ? $"Choose an application to open the document “{fileName}”."
            : extension.Length > 0
                ? $"Select an app to open this {extension} file"
                : $"Select an app to open “{fileName}”";

    public static string OpenWithOther { get; } = IsFinder ? "Other…" : "Choose another app";

    /// <summary>A trashed file can be put back: Finder moves it to the Trash and
    /// "Undo Delete" names that; Explorer lets the shell recycle it and calls the step accordingly.</summary>
    public static string TrashedUndoName { get; } = IsFinder ? "Move to Trash" : "Delete";

    public static string ClosedWindowProblem { get; } = IsFinder
            ? "The operation can’t be completed."
            : "The operation couldn't be completed";

    /// <summary>The problem a shell reports when a copy or extraction was told to stop:
    /// Explorer's own message goes wherever its source runs from, so the text Explorer
    /// produced itself is rebuilt here for those places.</summary>
    public static string ClosedWindowProblemIn(string folder, string message) => IsFinder
            ? $"In “{folder}”: {message}"
            : $"In \"{folder}\": {message}";

    /// <summary>The name the Edit menu gives an extraction once finished, for the name it spread
    /// under.</summary>
    public static string ExtractedUndoName { get; } = IsFinder ? "Expand" : "Extract";

    /// <summary>Emptying the Trash: Finder asks first and names the ellipsis in the menu;
    /// Explorer empties it at once, so no ellipsis.</summary>
    public static string EmptyTrash(string trashName) => IsFinder ? $"Empty {trashName}…" : $"Empty {trashName}";

    /// <summary>A rename's menu label: Finder renames one item for an ellipsis
    /// or several at once for none; Explorer lets its editor open straight away either way.</summary>
    public static string Rename(int count) => IsFinder && count > 1 ? "Rename…" : "Rename";

    /// <summary>A rename that spread as an Undo step's name: Finder names how many;
    /// Explorer keeps the one step's name either way.</summary>
    public static string RenameItems(int count) => !IsFinder || count <= 1 ? "Rename" : $"Rename {count} Items…";

    /// <summary>What a restore's pass is said to be doing, which has to be told apart from a sort and
    /// has to not say "Undoing" either, because it can be undone directly after it.
    /// Finder's action is to put things back; Explorer's shell says "Restoring";
    /// <paramref name="what"/> names how many.</summary>
    public static string Restoring(string what) => IsFinder ? $"Putting back {what}…" : $"Restoring {what}…";

    /// <summary>What a restore that found items it could not take in TorleVan means:
    /// the items Finder or the shell put in the Trash, which TorleVan does not track and
    /// will not move. <paramref name="unknown"/> of <paramref name="selected"/> were not its.</summary>
    public static string PutBackUnknown(int unknown, int selected, string trashName) =>
        $"{(unknown == selected ? "TorleVan can put back only items it moved to the " + trashName + " itself." : unknown + " of the selected items " + (unknown == 1 ? "wasn't" : "weren't") + " moved to the " + trashName + " by TorleVan, so nothing was put back.")} Use Put Back in Finder, or drag {(unknown == 1 ? "it" : "them")} out of the {trashName}.";

    /// <summary>The Copy as Pathname menu label, hardcoded so it reads as published in every OS
    /// language; <paramref name="names"/> is the selection the action will copy, to
    /// the Finder's own count-and-name counts, with no title at all told apart from the Finder's
    /// blank label by its word count instead.</summary>
    public static string CopyAsPath(IReadOnlyList<string> names) => IsFinder ?
        (names?.Count == 1 ? $"Copy “{names[0]}” as Pathname"
        : names?.Count > 0 ? $"Copy {names.Count} Items as Pathnames"
        : "Copy as Pathname") : "Copy as path";

    /// <summary>What a finished copy or move that the enumeration could not trust still left behind
    /// its source, and what a stopped one left come out short: Finder names that in its
    /// own words and keeps the Mac's apostrophe, which is the one sound it publishes; Explorer's
    /// words come from its own Undo wording, so they read the same in both hosts.</summary>
    public static string UnfinishedCopyLeft(bool move, string name) => IsFinder
        ? $"{(move ? @"Moving" : "Copying")} was stopped, but the unfinished copy “{name}” couldn’t be removed. Move it to the Trash yourself."
        : $"{(move ? @"Moving" : "Copying")} was stopped, but the unfinished copy \"{name}\" couldn't be removed. Delete it yourself.";

    /// <summary>What an action that attempts every item, through Undo or Redo, reports when part of its
    /// selection could not be done: named by the step's name even after its
    /// selection has gone quiet, with the words <paramref name="reason"/> already
    /// carries, both languages. <paramref name="dropped"/> is the case where
    /// nothing could be done and the step was dropped as though it were undone rather than kept;
    /// <paramref name="partly"/> is where some could, and the others are said to
    /// have
    /// been done.</summary>
    public static string UndoFailed(bool redo, string stepName, string reason, bool partly, bool dropped)
    {
        var action = redo ? "redo" : "undo";
        var Action = redo ? "Redo" : "Undo";

        var why = reason.TrimEnd();
        // A reason that already ends in a full stop, exclamation or question mark, or a closing
        // quote, keeps its own ending; any other gets a full stop so the sentences after it read
        // on. An empty or all-blank reason gets none.
        if (why.Length > 0 && !".!?\"”".Contains(why[^1])) { why += "."; }

        // "for every item" is added only where some items were done, so the sentence does not
        // claim the whole step failed.
        var said = $"Couldn{Apostrophe}t {action} {stepName}{(partly ? " for every item" : "")}: {why}";
        var others = redo ? "The others were redone" : "The others were undone";

        // A dropped step can no longer be retried, so it points to the step before it; a kept one
        // invites another try, for the rest only when some of it succeeded.
        return dropped
            ? said + (partly ? $" {others}; {Action} now goes to the step before it." : " " + Action + " now goes to the step before it.")
            : said + (partly ? $" {others}. Choose {Action} to try the rest again." : " Choose " + Action + " to try again.");
    }

    /// <summary>The Mac's own apostrophe where the Finder supplied the case's words, and the ASCII
    /// one the whole of this wording otherwise uses.</summary>
    private static string Apostrophe => IsFinder ? "’" : "'";

    /// <summary>What a step says when an item it was to take out of the way could not be put back
    /// where it was: the name of the one that stayed, or none when it can no
    /// longer be named.</summary>
    public static string ReplacedLeftInTrash(string name, string trashName) =>
        name is null
            ? "The items that were to be replaced are still in the " + trashName + "."
            : $"“{name}”, which was to be replaced, is still in the {trashName}.";

    /// <summary>The two sentences one of these two prompts says, reworded around the hosts'
    /// one-way names: the Finder knows how it will spell the Trash so it says
    /// Trash, and Explorer spells it the moment it empties one folder of many so it calls it the
    /// Recycle Bin whichever way it is reached. The title and button are divergences
    /// for the same reason.</summary>
    public static Confirmation ReplaceForGood(IReadOnlyList<string> names, string trashName)
    {
        var single = names.Count == 1;
        // Finder says "items" whatever they are; Explorer says "files". A count of 1,234 is
        // written with its group separator by N0, in the current culture.
        var item = single ? $"“{names[0]}”" : $"These {names.Count:N0} {(IsFinder ? "items" : "files")}";
        var message = IsFinder
            ? $"{item} can't be moved to the {trashName}. If you replace {(single ? "it, it" : "them, they")} will be deleted immediately. You can't undo this action."
            : $"{item} can't go to the {trashName} here. If you replace {(single ? "it, it" : "them, they")} will be permanently deleted. You can't undo this action.";

        // Finder's title is the button's own word; Explorer's says how many, as File or Files.
        return new(IsFinder ? "Replace" : (single ? "Replace File" : "Replace Files"), message, "Replace", IsDestructive: true);
    }

    public static Confirmation DeleteForGood(IReadOnlyList<string> names, string trashName)
    {
        var single = names.Count == 1;
        var item = single ? $"“{names[0]}”" : $"These {names.Count:N0} items";
        var message = IsFinder
            ? $"{item} can't be moved to the {trashName}. If you delete {(single ? "it, it" : "them, they")} will be deleted immediately. You can't undo this action."
            : $"{item} can't go to the {trashName} here. If you delete {(single ? "it, it" : "them, they")} will be permanently deleted. You can't undo this action.";

        // Explorer's title for several is "Delete Multiple Items", not the plural of the single
        // title.
        return new(IsFinder ? "Delete" : (single ? "Delete File" : "Delete Multiple Items"), message, "Delete", IsDestructive: true);
    }

    /// <summary>The one sentence a rename or a replacement's move-of-the-old-out could fail by
    /// leaving behind: the name the item was given, or none when it can no
    /// longer be named, and whether a replacement left the old one behind.</summary>
    public static string ReplacedSetAside(string name, string asideName, bool replaced)
    {
        // On Windows the set-aside names are not hidden by their leading dot, so no note is added;
        // elsewhere the note gives the host's own shortcut for showing hidden files.
        var hidden = OperatingSystem.IsWindows() ? "" : (IsFinder ? " (hidden: ⇧⌘. shows it)" : " (hidden: Ctrl+Shift+. shows it)");

        // When either name is lost, the message speaks of every item by the prefix they all share
        // instead of naming one.
        if (name is null || asideName is null)
        {
            return replaced
                ? $"Items that were replaced are still in their folders, under names starting with “.replacing-”{hidden}. You can delete them."
                : $"Your original items are still in their folders, under names starting with “.replacing-”{hidden}. Rename them to get them back.";
        }

        return replaced
            ? $"“{name}”, which was replaced, is still in its folder as “{asideName}”{hidden}. You can delete it."
            : $"Your original “{name}” is still in its folder as “{asideName}”{hidden}. Rename it to get it back.";
    }

    /// <summary>Asking to become the default file manager (one prompt for both
    /// operating systems in both hosts). What can be
    /// named is said in the hosts' one-way words, who it is fetches itself, and where there is
    /// nothing to name as a file manager at all, never superstition for the operating system's
    /// sake. <paramref name="systemViewer"/> is the platform's current viewer, when it can be named.</summary>
    public static Confirmation MakeDefaultViewer(string systemViewer)
    {
        // An empty or null viewer leaves out the "instead of" clause and speaks of the previous
        // file manager in general.
        var instead = string.IsNullOrEmpty(systemViewer) ? "" : " instead of " + systemViewer;
        var previous = string.IsNullOrEmpty(systemViewer) ? "the previous file manager" : systemViewer;

        return IsFinder
            ? new(
                "Make TorleVan the default file viewer?",
                $"Folders you open from the Dock, the desktop and other apps will open in TorleVan{instead}. " +
                $"You can restore {previous} at any time from the TorleVan menu.",
                "Make Default",
                IsDestructive: false)
            : new(
                "Make TorleVan the default file manager?",
                (OperatingSystem.IsWindows()
                    ? $"Folders and drives you open from the desktop, the Start menu and other apps will open in TorleVan{instead}. "
                    : $"Folders you open from the desktop and other apps will open in TorleVan{instead}. ") +
                $"You can restore {previous} at any time from See more (…) in the command bar.",
                "Make default",
                IsDestructive: false);
    }

    public static string DefaultViewerNotMade { get; } = IsFinder
        ? "TorleVan couldn't become the default file viewer."
        : "TorleVan couldn't become the default file manager.";

    /// <summary>What the explorer tells a user who agreed when no default-file-manager action ran:
    /// how to retry and, when the operating system reported why, the reason it
    /// gave.</summary>
    public static string DefaultViewerNotMadeHelp(string reason)
    {
        if (IsFinder)
        {
            // macOS refuses to register an application living somewhere plug-ins may not live, most
            // often because it was opened from the disk image it came on, so the way to retry is to
            // move it to Applications.
            return $"If TorleVan isn't in the Applications folder yet, move it there and open it from there. Then try again. ({reason})";
        }

        // Neither the Finder nor Windows: the handler settings are files in the home folder, so
        // only a retry is offered.
        if (!OperatingSystem.IsWindows())
        {
            return $"The settings in your home folder couldn't be changed. Try again. ({reason})";
        }

        // On Windows that answer comes from the machine rather than from TorleVan, and the
        // settings live with the user rather than with the machine: on a managed PC the handlers
        // may be the administrator's to change.
        return $"Windows didn't accept the change. Try again. If this is a work PC, your administrator may not allow it. ({reason})";
    }

    /// <summary>The explorer's message when making TorleVan the default file manager did not show
    /// what the system had been given as its viewer before: Finder names the
    /// viewer in the title and in the reason; Explorer is told who it is and does not claim it
    /// failed to do the restoring when all it was shown was the old viewer's settings.</summary>
    public static string DefaultViewerNotRestored(string systemViewer) => string.IsNullOrEmpty(systemViewer)
        ? "The previous file manager couldn't be restored."
        : (IsFinder
            ? systemViewer + " couldn't be restored as the default file viewer."
            : systemViewer + " couldn't be restored as the default file manager.");

    /// <summary>
    /// The retry advice follows the host: restart for the Mac, sign out and in for Windows, and a
    /// plain retry elsewhere.
    /// </summary>
    public static string DefaultViewerNotRestoredHelp(string reason) => IsFinder
        ? "Try again, or restart your Mac and try again. (" + reason + ")"
        : OperatingSystem.IsWindows()
            ? "Try again, or sign out of Windows, sign in and try again. (" + reason + ")"
            : "Try again. (" + reason + ")";

    /// <summary>Ask AI when its one position is inside the Trash: a position the
    /// application has put away is not a place anything may be asked about. Finder already refuses
    /// before it asks and says why; Explorer gets here with the position of an open tab, so this is
    /// what it says in
    /// the hosts' one-way names. The Trash there has no default name: no tab or
    /// Trash view's label reaches the Ask AI handler to fall back on, and the position is the
    /// requester's to pass, not a field of the window.</summary>
    public static string AskNotInTrash(string trashName) =>
        $"Ask AI can't be used in the {trashName}. Open a folder to ask about it.";

    /// <summary>Ask AI when a file otherwise worth asking about is hidden and hidden files are not
    /// shown: the Finder shows everything it knows, so its answer is that the file
    /// may not be there at all and what will show it; Explorer hides them by convention and attribute,
    /// so its answer is that the file is hidden. <paramref name="name"/> is the file's own name.</summary>
    public static string AskedFileHidden(string name) => IsFinder
        ? $"“{name}” is hidden. Choose View › Show Hidden Files (⇧⌘.) to see it."
        : $"“{name}” is hidden. Turn on View › Hidden items (Ctrl+Shift+.) to see it.";

    /// <summary>Ask AI when a file otherwise worth asking about is not where its window says it is,
    /// <paramref name="folderName"/> being the place it was supposed to be.</summary>
    public static string AskedFileNotHere(string name, string folderName) =>
        $"“{name}” is no longer in “{folderName}”. It may have been moved, renamed or deleted.";
}
