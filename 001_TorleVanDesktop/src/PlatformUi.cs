using System;
using System.Linq;
using TorleVan.Core.Models;
using TorleVan.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;

namespace TorleVan.Desktop;

/// <summary>Which platform convention each gesture, label and strip follows.</summary>
public static class PlatformUi
{
    /// <summary>
    /// Read once when the class is first used, so every gesture, label and flag below stays fixed
    /// for the life of the process. A test that wants the other platform's values needs a new
    /// process.
    /// </summary>
    private static readonly bool IsMac = OperatingSystem.IsMacOS();

    // Command is Ctrl on Windows and Command on a Mac. The word for this in code is `Command`; calling it
    // "ctrl" would misstate what it means here.
    private static readonly KeyModifiers Command = IsMac ? KeyModifiers.Meta : KeyModifiers.Control;

    // ---- A gesture is its key and its modifiers. On a Mac, Option (and Shift on digits and punctuation) changes
    // the key that arrives, so there the physical key is compared as well. ----

    /// <summary>True when this keystroke is <paramref name="gesture"/>, on either platform.</summary>
    public static bool IsPressed(this KeyGesture gesture, KeyEventArgs e) =>
        gesture is not null &&
        (gesture.Matches(e) ||
         // Same modifiers, and the physical key is the gesture's key on a QWERTY layout.
         (IsMac && e.KeyModifiers == gesture.KeyModifiers &&
          e.PhysicalKey.ToQwertyKey() == gesture.Key &&
          (gesture.KeyModifiers.HasFlag(KeyModifiers.Alt) ||
           (gesture.KeyModifiers.HasFlag(KeyModifiers.Shift) && IsPunctuationOrDigit(gesture.Key)))));

    /// <summary>
    /// Covers the digit row and the Oem keys from Oem1 to Oem102 in the Key enum. On a Mac, Shift
    /// with these changes the character that arrives, so IsPressed falls back to the physical key
    /// for them.
    /// </summary>
    private static bool IsPunctuationOrDigit(Key key) =>
        key is >= Key.D0 and <= Key.D9 or >= Key.Oem1 and <= Key.Oem102;

    // ---- Menu and context-menu headings ----

    public static string OpenWithHeader => IsMac ? "Open With" : "Open with";
    /// <summary>
    /// Finder capitalises each word and Explorer only the first. The same rule holds for the paired
    /// headers throughout.
    /// </summary>
    public static string SortByHeader => IsMac ? "Sort By" : "Sort by";
    public static string SortNameHeader => "Name";
    public static string SortModifiedHeader => IsMac ? "Date Modified" : "Date modified";
    /// <summary>
    /// The sort item for the type column is "Kind" on a Mac, like TypeColumnHeader.
    /// </summary>
    public static string SortTypeHeader => IsMac ? "Kind" : "Type";
    public static string SortSizeHeader => "Size";

    /// <summary>
    /// Whether "Kind" comes before the date in the Sort By menu: it does on a Mac, not elsewhere.
    /// </summary>
    public static bool SortTypeBeforeDate => IsMac;

    /// <summary>
    /// Always the opposite of SortTypeBeforeDate. A menu that checks either one gets Kind before
    /// the date on a Mac and Type after it elsewhere.
    /// </summary>
    public static bool SortTypeAfterDate => !IsMac;

    /// <summary>Finder's Sort By shortcuts, ⌃⌥⌘ plus a number. Empty where there are none to offer.</summary>
    public static (KeyGesture Gesture, SortColumn Sort)[] SortGestures { get; } = IsMac ?
    [
        (new KeyGesture(Key.D1, KeyModifiers.Meta | KeyModifiers.Control | KeyModifiers.Alt), SortColumn.Name),
        (new KeyGesture(Key.D2, KeyModifiers.Meta | KeyModifiers.Control | KeyModifiers.Alt), SortColumn.Type),
        (new KeyGesture(Key.D5, KeyModifiers.Meta | KeyModifiers.Control | KeyModifiers.Alt), SortColumn.Modified),
        (new KeyGesture(Key.D6, KeyModifiers.Meta | KeyModifiers.Control | KeyModifiers.Alt), SortColumn.Size)
    ] : [];

    /// <summary>
    /// These labels mirror SortGestures entry by entry. Outside a Mac both are empty, so no key is
    /// shown beside a sort item. Changing a number in SortGestures needs the same change here.
    /// </summary>
    public static string SortNameKeys => IsMac ? "⌃⌥⌘1" : string.Empty;
    public static string SortTypeKeys => IsMac ? "⌃⌥⌘2" : string.Empty;
    public static string SortModifiedKeys => IsMac ? "⌃⌥⌘5" : string.Empty;
    public static string SortSizeKeys => IsMac ? "⌃⌥⌘6" : string.Empty;

    /// <summary>Finder's Empty Trash shortcut, ⇧⌘⌫.</summary>
    public static KeyGesture? EmptyTrashGesture => IsMac ? new KeyGesture(Key.Back, KeyModifiers.Shift | KeyModifiers.Meta) : null;

    /// <summary>
    /// Mirrors EmptyTrashGesture, which is null outside a Mac.
    /// </summary>
    public static string EmptyTrashKeys => IsMac ? "⇧⌘⌫" : string.Empty;

    // ---- Archives ---- Finder's Compress and Expand; Explorer's Compress to ZIP file and Extract All.

    public static string CompressHeader => IsMac ? "Compress" : "Compress to ZIP file";

    /// <summary>Finder's "Expand"; Explorer's "Extract All".</summary>
    public static string ExtractHeader => IsMac ? "Expand" : "Extract All";

    // ---- Open With ----

    /// <summary>What the programs list ends with, which opens the app picker.</summary>
    public static string BrowseForAppText => IsMac ? "Choose another app on this Mac…" : "Look for another app on this PC…";

    /// <summary>What the detail list's "Type" column says (Finder says "Kind"; Explorer says "Type").</summary>
    public static string TypeColumnHeader => IsMac ? "Kind" : "Type";

    /// <summary>Finder's Move to Trash; Explorer's Delete.</summary>
    public static string DeleteHeader => IsMac ? "Move to Trash" : "Delete";

    /// <summary>Finder's Get Info; Explorer's Properties.</summary>
    public static string PropertiesHeader => IsMac ? "Get Info" : "Properties";

    /// <summary>Finder's window is "<i>name</i> Info"; Explorer's is "<i>name</i> Properties".</summary>
    public static string PropertiesTitleSuffix => IsMac ? "Info" : "Properties";

    /// <summary>Finder labels these "Kind" and "Where"; Explorer's Properties sheet says "Type" and "Location".</summary>
    public static string PropertiesTypeLabel => IsMac ? "Kind" : "Type";
    /// <summary>
    /// Finder's "Where" is Explorer's "Location".
    /// </summary>
    public static string PropertiesLocationLabel => IsMac ? "Where" : "Location";

    /// <summary>Properties is an OK/Cancel dialog in Explorer; Get Info applies as you go, with no button to press.</summary>
    public static bool PropertiesHasOkButton => !IsMac;

    /// <summary>The tiles of the delete bar: "Trash" and "Delete" on a Mac, "Delete" elsewhere.</summary>
    public static string DeleteTileLabel => IsMac ? "Trash" : "Delete";
    /// <summary>
    /// The second tile, which deletes without the Trash, is labelled "Delete" on every platform.
    /// </summary>
    public static string DeleteImmediatelyTileLabel => "Delete";

    // ---- Key labels shown beside commands ----

    /// <summary>Explorer opens an item with Enter; Finder with ⌘O.</summary>
    public static string OpenKeys => IsMac ? "⌘O" : "Enter";
    /// <summary>
    /// These labels mirror CutGesture, CopyGesture, PasteGesture, DeleteGesture and
    /// PropertiesGesture. A gesture that changes needs its label changed too.
    /// </summary>
    public static string CutKeys => IsMac ? "⌘X" : "Ctrl+X";
    public static string CopyKeys => IsMac ? "⌘C" : "Ctrl+C";
    public static string PasteKeys => IsMac ? "⌘V" : "Ctrl+V";
    public static string DeleteKeys => IsMac ? "⌘⌫" : "Del";
    public static string PropertiesKeys => IsMac ? "⌘I" : "Alt+Enter";

    // Tips name the shortcut.
    public static string CutTip => "Cut (" + CutKeys + ")";
    /// <summary>
    /// Only the label is built from CopyKeys, so the tip follows any change made there.
    /// </summary>
    public static string CopyTip => "Copy (" + CopyKeys + ")";
    public static string PasteTip => "Paste (" + PasteKeys + ")";
    /// <summary>
    /// Starts with DeleteHeader, so on a Mac it reads "Move to Trash (⌘⌫)" and elsewhere "Delete
    /// (Del)".
    /// </summary>
    public static string DeleteTip => DeleteHeader + " (" + DeleteKeys + ")";

    /// <summary>Finder's Delete Immediately is ⌥⌘⌫; elsewhere it shares Delete's key.</summary>
    public static string DeleteImmediatelyKeys => IsMac ? "⌥⌘⌫" : DeleteKeys;

    /// <summary>
    /// Outside a Mac there is no separate gesture, so the tip is the same as Delete's.
    /// </summary>
    public static string DeleteImmediatelyTip => IsMac ? "Delete Immediately… (" + DeleteImmediatelyKeys + ")" : DeleteTip;

    /// <summary>Restoring a deleted item: Finder's Put Back, Explorer's Restore.</summary>
    public static string RestoreHeader => IsMac ? "Put Back" : "Restore";
    /// <summary>
    /// Only outside a Mac does the trash list show where an item came from.
    /// </summary>
    public static bool TrashShowsOriginalLocation => !IsMac;
    /// <summary>
    /// On a Mac, Put Back shows the same ⌘⌫ label as Move to Trash. Elsewhere no key is shown.
    /// </summary>
    public static string RestoreKeys => IsMac ? DeleteKeys : "";
    /// <summary>
    /// These tips spell out their keys in the text. They must be kept in step with
    /// WindowKeyGestures by hand.
    /// </summary>
    public static string BackTip => IsMac ? "Back (⌘[)" : "Back (Alt+Left)";
    public static string ForwardTip => IsMac ? "Forward (⌘])" : "Forward (Alt+Right)";
    public static string UpTip => IsMac ? "Enclosing Folder (⌘↑)" : "Up (Alt+Up)";
    public static string RefreshTip => IsMac ? "Refresh" : "Refresh (F5)";
    public static string SystemThemeHeader => IsMac ? "Use System Setting" : "Use system setting";

    #region Preview

    /// <summary>Finder's Show Preview is ⇧⌘P; Explorer's preview pane is Alt+P.</summary>
    public static KeyGesture PreviewGesture => IsMac ? new(Key.P, KeyModifiers.Meta | KeyModifiers.Shift)
        : new KeyGesture(Key.P, KeyModifiers.Alt);

    /// <summary>
    /// Names the same keys as PreviewGesture and PreviewKeys. All three change together.
    /// </summary>
    public static string PreviewTip => IsMac ? "Show Preview (⇧⌘P)" : "Preview pane (Alt+P)";

    /// <summary>The View menu's label for the same toggle (Finder's is "Show Preview", Explorer's "Preview pane").</summary>
    public static string PreviewHeader => IsMac ? "Show Preview" : "Preview pane";
    /// <summary>
    /// Also used inside WelcomePreviewLabel.
    /// </summary>
    public static string PreviewKeys => IsMac ? "⇧⌘P" : "Alt+P";

    #endregion

    #region Ask AI

    // ⇧⌘J on a Mac, Ctrl+Shift+J elsewhere.
    public static KeyGesture AskGesture => IsMac ? new(Key.J, KeyModifiers.Meta | KeyModifiers.Shift)
        : new KeyGesture(Key.J, KeyModifiers.Control | KeyModifiers.Shift);

    /// <summary>
    /// The Ask AI pane's menu item is titled "Show Ask AI" on a Mac and "Ask AI pane" elsewhere.
    /// </summary>
    public static string AskHeader => IsMac ? "Show Ask AI" : "Ask AI pane";
    /// <summary>
    /// Mirrors AskGesture.
    /// </summary>
    public static string AskKeys => IsMac ? "⇧⌘J" : "Ctrl+Shift+J";
    public static string AskReviewLink => IsMac ? "What Will Be Sent…" : "What will be sent";
    public static string AskAboutFolderHeader => IsMac ? "Ask AI About This Folder…" : "Ask AI about this folder";

    /// <summary>Esc stops an answer everywhere; ⌘. is macOS's own cancel (`cancelOperation:`), so it is the spelling a
    /// Mac user reaches for.</summary>
    public static KeyGesture[] AskStopGestures => IsMac
        ? [new KeyGesture(Key.Escape), new KeyGesture(Key.OemPeriod, KeyModifiers.Meta)]
        : [new KeyGesture(Key.Escape)];

    /// <summary>
    /// Names the keys in AskStopGestures: two on a Mac, Esc alone elsewhere.
    /// </summary>
    public static string AskStopTip => IsMac ? "Stop the answer (Esc or ⌘.)" : "Stop the answer (Esc)";

    /// <summary>Title case on a Mac, sentence case elsewhere.</summary>
    public static string AskNewConversationHeader => IsMac ? "New Conversation" : "New conversation";

    /// <summary>Return sends on a Mac, Enter on Windows; the other costs a modifier. Shift always inserts a line.</summary>
    public static string AskSendTip => IsMac ? "Ask (Return; ⇧Return for a new line)" : "Ask (Enter; Shift+Enter for a new line)";

    /// <summary>The line naming the folder a question is about.</summary>
    public static string AskFolderLine(string folderName) => "About “" + folderName + "”";

    /// <summary>Tip for the link in an answer that selects the file it names.</summary>
    public static string AskFileLinkTip => IsMac ? "Select in the list" : "Select in the file list";

    /// <summary>Settings on a Mac, Options elsewhere.</summary>
    public static string AskSettingsButton => IsMac ? "Open Settings…" : "Open Options…";

    /// <summary>On a Mac Return renames, so opening takes ⌘O. Windows opens on Enter.</summary>
    public static KeyGesture OpenGesture => IsMac ? new KeyGesture(Key.O, KeyModifiers.Meta) : new KeyGesture(Key.Return);

    /// <summary>
    /// Command makes these ⌘X, ⌘C and ⌘V on a Mac and Ctrl+X, Ctrl+C and Ctrl+V elsewhere.
    /// </summary>
    public static KeyGesture CutGesture => new(Key.X, Command);
    public static KeyGesture CopyGesture => new(Key.C, Command);
    public static KeyGesture PasteGesture => new(Key.V, Command);

    // Copy as path: ⌥⌘C on a Mac, Ctrl+Shift+C elsewhere.
    public static KeyGesture CopyAsPathGesture => IsMac ? new KeyGesture(Key.C, KeyModifiers.Meta | KeyModifiers.Alt)
        : new KeyGesture(Key.C, KeyModifiers.Control | KeyModifiers.Shift);

    /// <summary>
    /// Mirrors CopyAsPathGesture.
    /// </summary>
    public static string CopyAsPathKeys => IsMac ? "⌥⌘C" : "Ctrl+Shift+C";

    /// <summary>
    /// ⌘R on a Mac, Ctrl+Shift+R elsewhere. ShowInEnclosingFolderKeys mirrors it.
    /// </summary>
    public static KeyGesture ShowInEnclosingFolderGesture => IsMac ? new KeyGesture(Key.R, KeyModifiers.Meta)
        : new KeyGesture(Key.R, KeyModifiers.Control | KeyModifiers.Shift);

    public static string ShowInEnclosingFolderHeader => IsMac ? "Show in Enclosing Folder" : "Open file location";
    public static string ShowInEnclosingFolderKeys => IsMac ? "⌘R" : "Ctrl+Shift+R";

    /// <summary>Duplicate is ⌘D on a Mac; Explorer has no such command.</summary>
    public static bool HasDuplicate => IsMac;

    /// <summary>
    /// Null outside a Mac, in line with HasDuplicate being false there.
    /// </summary>
    public static KeyGesture? DuplicateGesture => IsMac ? new KeyGesture(Key.D, KeyModifiers.Meta) : null;
    public static string DuplicateHeader => "Duplicate";
    public static string DuplicateKeys => IsMac ? "⌘D" : "";

    /// <summary>Finder moves to the Trash with ⌘⌫; Explorer deletes with Del.</summary>
    public static KeyGesture DeleteGesture => IsMac ? new KeyGesture(Key.Back, KeyModifiers.Meta) : new KeyGesture(Key.Delete);

    /// <summary>Finder's Delete Immediately is ⌥⌘⌫ (⇧⌘⌫ is Empty Trash); there is none elsewhere.</summary>
    public static KeyGesture? DeleteImmediatelyGesture => IsMac ? new KeyGesture(Key.Back, KeyModifiers.Meta | KeyModifiers.Alt) : null;

    public static KeyGesture PropertiesGesture => IsMac ? new KeyGesture(Key.I, KeyModifiers.Meta) : new KeyGesture(Key.Enter, KeyModifiers.Alt);

    /// <summary>Finder renames on Return; Explorer on F2.</summary>
    public static KeyGesture RenameGesture => IsMac ? new KeyGesture(Key.Return) : new KeyGesture(Key.F2);

    /// <summary>A new folder is Command+Shift+N; a new file is Command+Alt+N.</summary>
    public static KeyGesture NewFolderGesture => new(Key.N, Command | KeyModifiers.Shift);

    /// <summary>
    /// ⌥⌘N on a Mac and Ctrl+Alt+N elsewhere, as NewFileKeys shows.
    /// </summary>
    public static KeyGesture NewFileGesture => new(Key.N, Command | KeyModifiers.Alt);

    /// <summary>
    /// ⌘Z or Ctrl+Z. UndoKeys mirrors it.
    /// </summary>
    public static KeyGesture UndoGesture => new(Key.Z, Command);

    /// <summary>Windows redoes with Ctrl+Y; a Mac with ⇧⌘Z.</summary>
    public static KeyGesture RedoGesture => IsMac ? new KeyGesture(Key.Z, KeyModifiers.Meta | KeyModifiers.Shift) : new KeyGesture(Key.Y, KeyModifiers.Control);

    /// <summary>⌘N on a Mac, Ctrl+N elsewhere.</summary>
    public static KeyGesture NewWindowGesture => new(Key.N, Command);

    public static string DockNewWindowHeader => "New Window";
    /// <summary>
    /// Mirrors NewWindowGesture.
    /// </summary>
    public static string NewWindowKeys => IsMac ? "⌘N" : "Ctrl+N";

    /// <summary>
    /// Finder's and Explorer's spelling of the same command.
    /// </summary>
    public static string OpenInNewWindowHeader => IsMac ? "Open in New Window" : "Open in new window";

    #endregion

    #region Colour tags

    /// <summary>One gesture per tag colour, in order from 1: ⌃⌘ plus the number on a Mac, Ctrl+Alt plus the number
    /// elsewhere.</summary>
    public static (KeyGesture Gesture, TagColor Color)[] TagGestures { get; } = FileTag.Colors
        .Select((color, i) => (new KeyGesture(Key.D1 + i, IsMac ? KeyModifiers.Meta | KeyModifiers.Control : KeyModifiers.Control | KeyModifiers.Alt), color)).ToArray();

    /// <summary>The chord as it is labelled, e.g. <c>⌃⌘1</c> (Finder) or <c>Ctrl+Alt+1</c> (Explorer).</summary>
    public static string TagKeys(TagColor color) => (IsMac ? "⌃⌘" : "Ctrl+Alt+") + (FileTag.Colors.ToList().IndexOf(color) + 1);

    /// <summary>
    /// The column itself is "Tags" everywhere. Only the menu item that shows it differs.
    /// </summary>
    public static string TagsColumnHeader => "Tags";
    public static string TagsColumnMenuHeader => IsMac ? "Show Tags Column" : "Tags column";

    #endregion

    /// <summary>The setting that reopens the last windows at the next launch.</summary>
    public static string ReopenWindowsHeader => IsMac ? "Reopen Windows on Launch" : "Restore previous folder windows";

    #region Tabs

    /// <summary>Ctrl+T. "New Tab" in Finder, "New tab" in Explorer.</summary>
    public static KeyGesture NewTabGesture => new(Key.T, Command);

    /// <summary>
    /// The key named in the text mirrors NewTabGesture, as NewTabKeys does.
    /// </summary>
    public static string NewTabTip => IsMac ? "New Tab (⌘T)" : "New tab (Ctrl+T)";
    public static string OpenInNewTabHeader => IsMac ? "Open in New Tab" : "Open in new tab";
    /// <summary>
    /// ⌘W or Ctrl+W. CloseTabTip and CloseTabKeys name the same keys.
    /// </summary>
    public static KeyGesture CloseTabGesture => new(Key.W, Command);
    public static string CloseTabTip => IsMac ? "Close Tab (⌘W)" : "Close tab (Ctrl+W)";

    /// <summary>Explorer has no close-other-tabs gesture; Finder's is ⌥⌘W.</summary>
    public static KeyGesture? CloseOtherTabsGesture => IsMac ? new KeyGesture(Key.W, KeyModifiers.Meta | KeyModifiers.Alt) : null;

    public static string NewTabHeader => IsMac ? "New Tab" : "New tab";
    public static string NewTabKeys => IsMac ? "⌘T" : "Ctrl+T";
    public static string DuplicateTabHeader => IsMac ? "Duplicate Tab" : "Duplicate tab";
    public static string MoveTabToNewWindowHeader => IsMac ? "Move Tab to New Window" : "Move tab to new window";
    public static string MergeAllWindowsHeader => IsMac ? "Merge All Windows" : "Merge all windows";

    /// <summary>
    /// Menu names shared by both platforms.
    /// </summary>
    public static string FileMenuHeader => "File";

    public static string WindowMenuHeader => "Window";
    public static string MinimizeHeader => "Minimize";
    /// <summary>
    /// Always Meta, not Command, so this is ⌘M on a Mac and uses the Meta key elsewhere.
    /// </summary>
    public static KeyGesture MinimizeGesture => new(Key.M, KeyModifiers.Meta);
    public static string GoMenuHeader => "Go";
    public static string ConnectToServerHeader => IsMac ? "Connect to Server…" : "Map network drive";
    /// <summary>
    /// On a Mac Command is Meta, so this is ⌘K. Outside a Mac it is null, matching the empty
    /// ConnectToServerKeys.
    /// </summary>
    public static KeyGesture? ConnectToServerGesture => IsMac ? new KeyGesture(Key.K, Command) : null;
    public static string ConnectToServerKeys => IsMac ? "⌘K" : string.Empty;
    public static string MapNetworkDriveFailedTitle => "The network drive couldn't be mapped.";
    public static string DisconnectNetworkDriveHeader => "Disconnect network drive";
    public static string DisconnectNetworkDriveFailedTitle => "The network drive couldn't be disconnected.";

    /// <summary>
    /// The heading pairs with CloseTabKeys.
    /// </summary>
    public static string CloseTabHeader => IsMac ? "Close Tab" : "Close tab";

    public static string CloseWindowHeader => "Close Window";
    public static string CloseTabKeys => IsMac ? "⌘W" : "Ctrl+W";
    public static string CloseOtherTabsHeader => IsMac ? "Close Other Tabs" : "Close other tabs";
    /// <summary>
    /// Mirrors CloseOtherTabsGesture, which exists only on a Mac.
    /// </summary>
    public static string CloseOtherTabsKeys => IsMac ? "⌥⌘W" : string.Empty;
    public static string CloseTabsToTheRightHeader => IsMac ? "Close Tabs to the Right" : "Close tabs to the right";
    public static string CloseAllTabsHeader => IsMac ? "Close All Tabs" : "Close all tabs";

    /// <summary>Ctrl+Tab / Ctrl+Shift+Tab (Explorer's tab cycling); Finder cycles with ⇧⌘], hence the second pair.</summary>
    public static KeyGesture[] NextTabGestures => IsMac ? [new KeyGesture(Key.Tab, KeyModifiers.Control), new KeyGesture(Key.OemCloseBrackets, KeyModifiers.Meta | KeyModifiers.Shift)] : [new KeyGesture(Key.Tab, KeyModifiers.Control)];

    /// <summary>
    /// On a Mac Finder's ⇧⌘[ is added as a second gesture beside Ctrl+Shift+Tab.
    /// </summary>
    public static KeyGesture[] PreviousTabGestures => IsMac ? [new KeyGesture(Key.Tab, KeyModifiers.Control | KeyModifiers.Shift), new KeyGesture(Key.OemOpenBrackets, KeyModifiers.Meta | KeyModifiers.Shift)] : [new KeyGesture(Key.Tab, KeyModifiers.Control | KeyModifiers.Shift)];

    #endregion

    #region Terminal, Pin to Quick access, eject, toolbar

    /// <summary>
    /// Same text on every platform. Only its keys differ.
    /// </summary>
    public static string OpenInTerminalHeader => "Open in Terminal";

    /// <summary>⌥⌘T on a Mac, Ctrl+Alt+T elsewhere.</summary>
    public static KeyGesture OpenInTerminalGesture => new(Key.T, Command | KeyModifiers.Alt);

    /// <summary>
    /// Mirrors OpenInTerminalGesture, which is built from Command.
    /// </summary>
    public static string OpenInTerminalKeys => IsMac ? "⌥⌘T" : "Ctrl+Alt+T";
    public static string PinHeader => IsMac ? "Add to Sidebar" : "Pin to Quick access";
    public static string UnpinHeader => IsMac ? "Remove from Sidebar" : "Unpin from Quick access";
    /// <summary>
    /// The Mac chord is written out as Control with Meta. The other chord uses Command, which is
    /// Control there, giving Ctrl+Shift+Q.
    /// </summary>
    public static KeyGesture PinGesture => IsMac ? new KeyGesture(Key.T, KeyModifiers.Control | KeyModifiers.Meta) : new KeyGesture(Key.Q, Command | KeyModifiers.Shift);
    /// <summary>
    /// Mirrors PinGesture.
    /// </summary>
    public static string PinKeys => IsMac ? "⌃⌘T" : "Ctrl+Shift+Q";
    public static string EjectHeader => "Eject";
    public static KeyGesture ToolbarGesture => new(Key.B, Command | KeyModifiers.Shift);
    /// <summary>
    /// Mirrors ToolbarGesture: ⇧⌘B or Ctrl+Shift+B.
    /// </summary>
    public static string ToolbarKeys => IsMac ? "⇧⌘B" : "Ctrl+Shift+B";
    public static string ToolbarHeader => IsMac ? "Show Toolbar" : "Show toolbar";

    #endregion

    #region Edit menu select-all, Tools menu

    /// <summary>
    /// Title case on a Mac and sentence case elsewhere, like SelectNoneHeader.
    /// </summary>
    public static string SelectAllHeader => IsMac ? "Select All" : "Select all";

    /// <summary>
    /// Mirrors SelectAllGesture.
    /// </summary>
    public static string SelectAllKeys => IsMac ? "⌘A" : "Ctrl+A";
    public static KeyGesture SelectAllGesture => new(Key.A, Command);

    public static string EditMenuHeader => "Edit";

    public static string UndoHeader => "Undo";
    public static string RedoHeader => "Redo";
    public static string UndoTypingHeader => "Undo Typing";
    public static string RedoTypingHeader => "Redo Typing";
    public static string CutHeader => "Cut";
    public static string CopyHeader => "Copy";
    public static string PasteHeader => "Paste";
    public static string SelectNoneHeader => IsMac ? "Deselect All" : "Select none";
    /// <summary>
    /// ⌥⌘A on a Mac. Outside a Mac there is no gesture, and SelectNoneKeys shows no key.
    /// </summary>
    public static KeyGesture? SelectNoneGesture => IsMac ? new KeyGesture(Key.A, KeyModifiers.Alt | KeyModifiers.Meta) : null;
    public static string SelectNoneKeys => IsMac ? "⌥⌘A" : string.Empty;
    public static string InvertSelectionHeader => IsMac ? "Invert Selection" : "Invert selection";

    #endregion

    #region Tools and Help menus

    /// <summary>The overflow menu's tip.</summary>
    public static string MoreTip => "See more";
    /// <summary>
    /// F1 opens About outside a Mac. A Mac has no key for it, and AboutKeys shows none.
    /// </summary>
    public static KeyGesture? AboutGesture => IsMac ? null : new KeyGesture(Key.F1);
    public static string AboutHeader => "About TorleVan";
    public static string AboutKeys => IsMac ? string.Empty : "F1";

    /// <summary>The app's own preferences: "Settings…" on a Mac, "Options" elsewhere.</summary>
    public static string SettingsHeader => IsMac ? "Settings…" : "Options";
    /// <summary>
    /// ⌘, on a Mac, since Command is Meta there. Outside a Mac Options has no key.
    /// </summary>
    public static KeyGesture? SettingsGesture => IsMac ? new KeyGesture(Key.OemComma, Command) : null;
    /// <summary>
    /// The window title is "Settings" on a Mac and "Options" elsewhere, matching SettingsHeader
    /// without the ellipsis.
    /// </summary>
    public static string SettingsTitle => IsMac ? "Settings" : "Options";
    public static string AiAccountsHeading => IsMac ? "AI Accounts" : "AI accounts";
    /// <summary>
    /// Outside a Mac the settings window has a close button and Esc closes it. On a Mac it has
    /// neither.
    /// </summary>
    public static bool SettingsHasCloseButton => !IsMac;
    public static bool SettingsCloseOnEscape => !IsMac;
    public static string AiAllowedFoldersHeading => IsMac ? "Allowed Folders" : "Allowed folders";

    /// <summary>Title case on a Mac, sentence case elsewhere.</summary>
    public static string WhatWillBeSentTitle => IsMac ? "What Will Be Sent" : "What will be sent";

    /// <summary>
    /// The two allow buttons. AllowForFolderOnTheLeft decides which side they sit on.
    /// </summary>
    public static string AllowOnceText => IsMac ? "Allow Once" : "Allow once";
    public static string AllowForFolderText => IsMac ? "Allow for This Folder" : "Allow for this folder";

    public static string ViewExactlyWhatIsSentText => IsMac ? "View Exactly What Is Sent" : "View exactly what is sent";

    public static string BackToSummaryText => IsMac ? "Show Summary" : "Show summary";

    /// <summary>Whether the allow buttons come first in their row, as they do on a Mac.</summary>
    public static bool AllowForFolderOnTheLeft => IsMac;

    /// <summary>Where AI keys are kept, in the platform's words.</summary>
    public static string AiKeysNote => (IsMac ? "Keys are kept in your keychain"
        : OperatingSystem.IsWindows() ? "Keys are kept in Windows Credential Manager"
        : "Keys are kept in your keyring") +
        ", never in a file. Clipboard history and clipboard managers may keep a pasted key. Disconnecting deletes the key from this computer; to revoke it, use the provider's website.";

    /// <summary>Settings exists only while Ask AI does; the rest of the menu does not depend on a switch.</summary>
    public static bool HasSettings { get; } = AskAiFeature.IsOn;

    /// <summary>Outside a Mac the Options button sits in the command bar; a Mac has Settings… in its application menu.</summary>
    public static bool SettingsInCommandBar => !IsMac && HasSettings;

    /// <summary>
    /// The Help menu and its report items. The Mac forms use title case.
    /// </summary>
    public static string HelpMenuHeader => "Help";
    public static string SendFeedbackHeader => IsMac ? "Send Feedback…" : "Send feedback…";

    public static string EmailFeedbackHeader => IsMac ? "No GitHub Account? Email Us…" : "No GitHub account? Email us…";

    public static string ReportProblemHeader => IsMac ? "Report a Problem…" : "Report a problem…";

    public static string ReportProblemTitle => IsMac ? "Report a Problem" : "Report a problem";

    public static string ReportProblemPrompt => "What happened, and what did you expect instead?";

    /// <summary>The two boxes that add the error log and the error's details to a report.</summary>
    public static string ReportProblemIncludeLogText => "Include the last lines of the error log";

    public static string ReportProblemIncludeErrorText => "Include the error's details";
    public static string ReportProblemPreviewHeading => "Included in the report";

    /// <summary>
    /// States that the report becomes a public issue and that nothing is sent before the user
    /// creates it there.
    /// </summary>
    public static string ReportProblemPrivacyText => "This opens the form on GitHub with the report filled in. Nothing is sent until you create the issue there. The page is public: check the text for private file names first.";

    /// <summary>Shown when the report is too long to fit into the form, so part of it is left out.</summary>
    public static string ReportProblemTooLongText => "The report is too long for the form, so part of it is left out. Use " + (IsMac ? "Copy Report" : "Copy report") + " and paste it into the form.";
    public static string ReportProblemOpenText => "Continue on GitHub";

    /// <summary>The email route, kept for a person without a GitHub account.</summary>
    public static string ReportProblemEmailText => IsMac ? "Email Instead…" : "Email instead…";

    public static string CopyReportText => IsMac ? "Copy Report" : "Copy report";

    /// <summary>The error dialog's button that opens a problem report with the error's details.</summary>
    public static string ErrorReportText => "Report…";

    /// <summary>Help sits in the command bar everywhere but on a Mac.</summary>
    public static bool HelpInCommandBar => !IsMac;

    #endregion

    #region Welcome window

    /// <summary>
    /// The window title is the same everywhere. Only the heading differs on a Mac.
    /// </summary>
    public static string WelcomeTitle => "Welcome to TorleVan";
    public static string WelcomeHeading => IsMac ? "Coming from Windows?" : "Welcome to TorleVan";

    /// <summary>
    /// The Mac text speaks to someone coming from Windows and matches WelcomeHeading. The other
    /// text speaks to someone who knows Explorer.
    /// </summary>
    public static string WelcomeIntro => IsMac ? "A few keys are different on a Mac. Try them here: press one and it gets a tick. Nothing happens to your files."
        : "The keys you know from File Explorer work here, and Space shows a preview. Try them: press one and it gets a tick. Nothing happens to your files.";

    /// <summary>
    /// Lazy defers building the welcome table until WelcomeKeys is first read. The same arrays are
    /// then returned on every later read. On a Mac the first row pairs OpenGesture with
    /// AlternativeOpenGesture, which is non-null only there, so this branch never places a null in
    /// the array.
    /// </summary>
    private static readonly Lazy<(KeyGesture[] Gestures, string[] When, string Does)[]> LazyWelcomeKeys = new(() => IsMac
        ?
        [
            ([OpenGesture, AlternativeOpenGesture], ["⌘", "O"], "Open (Enter on Windows)"),
            ([RenameGesture], ["Return"], "Rename (F2 on Windows)"),
            ([DeleteGesture], ["⌘", "⌫"], "Move to the Trash (Delete on Windows)"),
            ([FinderBackGesture], ["⌘", "["], "Back (Alt+← on Windows)"),
            ([FinderEnclosingFolderGesture], ["⌘", "↑"], "Enclosing folder (Alt+↑ on Windows)"),
            ([QuickLookGesture], ["Space"], "Quick Look: a preview of any file")
        ]
        :
        [
            ([OpenGesture], ["Enter"], "Open"),
            ([RenameGesture], ["F2"], "Rename"),
            ([DeleteGesture], ["Del"], OperatingSystem.IsWindows() ? "Delete to the Recycle Bin" : "Move to the Trash"),
            ([ExplorerBackGesture], ["Alt", "←"], "Back"),
            ([ExplorerUpGesture], ["Alt", "↑"], "Up one folder"),
            ([QuickLookGesture], ["Space"], "Quick Look: a preview of any file")
        ]);

    /// <summary>
    /// Every call returns the same array and the same inner arrays. A caller that changes an
    /// element changes it for every later reader.
    /// </summary>
    public static (KeyGesture[] Gestures, string[] When, string Does)[] WelcomeKeys => LazyWelcomeKeys.Value;

    /// <summary>
    /// Only a Mac gets this line. Elsewhere Ctrl already does these things.
    /// </summary>
    public static string WelcomeCommandKeyLine => IsMac ? "⌘ does what Ctrl did: ⌘C, ⌘X and ⌘V copy, cut and paste files, and ⌘Z undoes." : string.Empty;

    /// <summary>
    /// Three cases: a Mac, Windows with its Recycle Bin, and everything else, which uses the word
    /// Trash.
    /// </summary>
    public static string WelcomeSafetyLine => IsMac ? "Everything you delete goes to the Trash; ⌘Z undoes anything."
        : OperatingSystem.IsWindows() ? "Everything you delete goes to the Recycle Bin; Ctrl+Z undoes it. Where a drive has none, you're asked first."
        : "Everything you delete goes to the Trash; Ctrl+Z undoes anything.";

    public static string WelcomeSetUpHeading => IsMac ? "Make It Yours" : "Make it yours";
    public static string WelcomeThemeLabel => IsMac ? "Appearance:" : "Theme:";
    /// <summary>
    /// Built from PreviewHeader and PreviewKeys, e.g. "Preview pane (Alt+P)" outside a Mac.
    /// </summary>
    public static string WelcomePreviewLabel => PreviewHeader + " (" + PreviewKeys + ")";
    /// <summary>
    /// Not checked against IsMac here, because it names a macOS setting. Callers decide whether to
    /// show it.
    /// </summary>
    public static string WelcomeFullDiskAccessText => "Turn on Full Disk Access, and macOS won't ask before TorleVan opens Desktop, Documents, Downloads or a drive.";
    public static string WelcomeFullDiskAccessOnText => "TorleVan has Full Disk Access: macOS won't ask before it opens your folders.";
    public static string WelcomeFullDiskAccessButton => "Open System Settings";
    public static string LightThemeHeader => "Light";
    public static string DarkThemeHeader => "Dark";
    /// <summary>
    /// Only the Mac text mentions Full Disk Access, because only there does the welcome window
    /// offer it.
    /// </summary>
    public static string WelcomeLaterLine => IsMac ? "You can change these later with the Preview and Theme buttons at the top right, and Full Disk Access in the TorleVan menu."
        : "You can change these later with the Preview pane and Theme buttons at the top right.";

    /// <summary>
    /// Closes the welcome window.
    /// </summary>
    public static string WelcomeDoneButton => IsMac ? "Get Started" : "Get started";

    #endregion

    #region Default file manager

    /// <summary>On Windows and Linux the default-file-manager command sits in the command bar.</summary>
    public static bool DefaultFileViewerInCommandBar => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    /// <summary>
    /// Shown when the default-file-manager command cannot be used.
    /// </summary>
    public static string DefaultFileViewerUnavailableTip => "Only the installed TorleVan can be the default file manager.";

    public static string MakeDefaultFileViewerHeader => IsMac ? "Make TorleVan the Default File Viewer" : "Make TorleVan the default file manager";

    /// <summary>The restore line names the app the system would hand folders back to when it is known, and is generic
    /// when it is not.</summary>
    public static string RestoreDefaultFileViewerHeader(string? systemViewer)
    {
        // Both null and empty give the generic line. Only a named viewer is put into the sentence.
        if (string.IsNullOrEmpty(systemViewer))
            return "Restore the previous file manager";

        // With "Finder" this reads "Restore Finder as the Default File Viewer" on a Mac. Elsewhere
        // the same name reads "... as the default file manager".
        return IsMac
            ? "Restore " + systemViewer + " as the Default File Viewer"
            : "Restore " + systemViewer + " as the default file manager";
    }

    #endregion

    #region Software updates

    /// <summary>
    /// Texts of the update window. Only their case and wording differ by platform.
    /// </summary>
    public static string CheckForUpdatesHeader => IsMac ? "Check for Updates…" : "Check for updates…";
    public static string UpdateWindowTitle => IsMac ? "Software Update" : "TorleVan update";
    public static string ReleaseNotesText => IsMac ? "What's New in This Version" : "What's new in this version";
    public static string CheckAutomaticallyText => IsMac ? "Automatically check for updates" : "Check for updates automatically";
    public static string SkipThisVersionText => IsMac ? "Skip This Version" : "Skip this version";
    public static string RemindMeLaterText => IsMac ? "Remind Me Later" : "Remind me later";
    public static string UpdateButtonText => "Update…";
    public static string NoticesLinkText => IsMac ? "Acknowledgments" : "Third-party notices";
    /// <summary>
    /// Only outside a Mac does About have an OK button.
    /// </summary>
    public static bool AboutHasOkButton => !IsMac;

    #endregion

    #region Dialog button order

    /// <summary>Windows puts a dialog's primary button first; macOS puts it last.</summary>
    public static bool PrimaryButtonFirst => !IsMac;

    /// <summary>Orders a dialog's row for its platform: where the primary button comes first, the row is reversed.</summary>
    public static void OrderDialogButtons(Panel row)
    {
        // Rows are built in Mac order, with the primary button last. Outside a Mac they are
        // reversed, so calling this twice on one row puts it back in Mac order.
        if (!PrimaryButtonFirst) return;
        // The children are copied before the row is cleared, because Clear empties the very
        // collection that would otherwise be read back. Re-adding them in reverse keeps the same
        // controls, only reordered.
        var children = row.Children.ToList();
        row.Children.Clear();
        children.Reverse();
        row.Children.AddRange(children);
    }

    #endregion

    #region Error dialog

    /// <summary>
    /// Texts of the error dialog.
    /// </summary>
    public static string JustOnceText => IsMac ? "Just Once" : "Just once";

    public static string CopyDetailsText => IsMac ? "Copy Details" : "Copy details";

    public static string CopiedText => "Copied";

    public static string ErrorContinueText => "Continue";

    /// <summary>Quit on a Mac, Close elsewhere.</summary>
    public static string ErrorQuitText => IsMac ? "Quit TorleVan" : "Close TorleVan";

    #endregion

    #region Toolbar

    /// <summary>
    /// Toolbar tips, in Finder's words on a Mac and Explorer's elsewhere.
    /// </summary>
    public static string NewTip => IsMac ? "New Folder or Document" : "Create a new item";

    public static string SortTip => IsMac ? "Sort By" : "Sort and group options";

    public static string ViewTip => IsMac ? "View Options" : "Layout and view options";

    /// <summary>⌘E ejects on a Mac.</summary>
    public static string EjectKeys => IsMac ? "⌘E" : string.Empty;

    /// <summary>
    /// The tip names ⌘E only on a Mac, like EjectKeys.
    /// </summary>
    public static string EjectTip => IsMac ? "Eject (⌘E)" : "Eject";

    #endregion

    #region Packages

    /// <summary>
    /// Same text on every platform.
    /// </summary>
    public static string ShowPackageContentsHeader => "Show Package Contents";

    #endregion

    #region Command keys

    /// <summary>
    /// Space on every platform. It is also the last row of both welcome tables.
    /// </summary>
    public static KeyGesture QuickLookGesture => new(Key.Space);
    /// <summary>
    /// Mirrors RenameGesture: Return on a Mac, F2 elsewhere.
    /// </summary>
    public static string RenameKeys => IsMac ? "↩" : "F2";
    /// <summary>
    /// Mirror NewFolderGesture and NewFileGesture, which are built from Command.
    /// </summary>
    public static string NewFolderKeys => IsMac ? "⇧⌘N" : "Ctrl+Shift+N";
    public static string NewFileKeys => IsMac ? "⌥⌘N" : "Ctrl+Alt+N";

    /// <summary>Toggles editing: ⌥⌘E on a Mac, Ctrl+Alt+E elsewhere.</summary>
    public static KeyGesture EditGesture => new(Key.E, Command | KeyModifiers.Alt);

    /// <summary>
    /// Mirrors EditGesture. EditTip is built from it, e.g. "Edit (⌥⌘E)".
    /// </summary>
    public static string EditKeys => IsMac ? "⌥⌘E" : "Ctrl+Alt+E";

    /// <summary>Save is the platform's own ⌘S/Ctrl+S.</summary>
    public static KeyGesture SaveGesture => new(Key.S, Command);

    public static string EditTip => "Edit (" + EditKeys + ")";

    /// <summary>
    /// Names the keys of SaveGesture.
    /// </summary>
    public static string SaveTip => IsMac ? "Save (⌘S)" : "Save (Ctrl+S)";

    public static string UndoKeys => IsMac ? "⌘Z" : "Ctrl+Z";

    /// <summary>
    /// Mirrors RedoGesture: Shift with Z on a Mac, but Ctrl+Y rather than Ctrl+Shift+Z elsewhere.
    /// </summary>
    public static string RedoKeys => IsMac ? "⇧⌘Z" : "Ctrl+Y";

    /// <summary>The modifiers that force a drop to copy or to move: ⌥ and ⌘ on a Mac, Ctrl and Shift elsewhere.</summary>
    public static KeyModifiers ForceCopyModifier => IsMac ? KeyModifiers.Alt : KeyModifiers.Control;

    /// <summary>
    /// On a Mac ⌘ forces a move and ⌥ forces a copy. Elsewhere Shift forces a move and Ctrl forces
    /// a copy.
    /// </summary>
    public static KeyModifiers ForceMoveModifier => IsMac ? KeyModifiers.Meta : KeyModifiers.Shift;

    #endregion

    #region View commands

    /// <summary>
    /// ⌘1 and ⌘2 on a Mac. Elsewhere Ctrl+Shift+2 and Ctrl+Shift+6. IconsKeys and DetailsKeys
    /// mirror these.
    /// </summary>
    public static KeyGesture IconsGesture => IsMac ? new KeyGesture(Key.D1, KeyModifiers.Meta) : new KeyGesture(Key.D2, KeyModifiers.Control | KeyModifiers.Shift);
    public static KeyGesture DetailsGesture => IsMac ? new KeyGesture(Key.D2, KeyModifiers.Meta) : new KeyGesture(Key.D6, KeyModifiers.Control | KeyModifiers.Shift);

    /// <summary>Hidden items toggle with ⇧⌘. on a Mac and Ctrl+Shift+. elsewhere.</summary>
    public static KeyGesture HiddenItemsGesture => new(Key.OemPeriod, Command | KeyModifiers.Shift);

    /// <summary>
    /// These labels mirror IconsGesture, DetailsGesture and HiddenItemsGesture.
    /// </summary>
    public static string IconsKeys => IsMac ? "⌘1" : "Ctrl+Shift+2";
    public static string DetailsKeys => IsMac ? "⌘2" : "Ctrl+Shift+6";
    public static string HiddenItemsKeys => IsMac ? "⇧⌘." : "Ctrl+Shift+.";

    public static string IconsHeader => IsMac ? "as Icons" : "Large icons";

    public static string DetailsHeader => IsMac ? "as List" : "Details";
    public static string HiddenItemsHeader => IsMac ? "Show Hidden Files" : "Hidden items";

    #endregion

    #region Alternate open

    /// <summary>Finder also opens with ⌘↓; there is no second gesture elsewhere.</summary>
    public static KeyGesture? AlternativeOpenGesture => IsMac ? new KeyGesture(Key.Down, KeyModifiers.Meta) : null;

    #endregion

    #region Search

    /// <summary>Search is ⌘F on a Mac; elsewhere Ctrl+F, Ctrl+E and F3, as in Explorer.</summary>
    public static KeyGesture[] SearchGestures => IsMac
        ? [new KeyGesture(Key.F, KeyModifiers.Meta)]
        : [new KeyGesture(Key.F, Command), new KeyGesture(Key.E, Command), new KeyGesture(Key.F3)];

    /// <summary>Searching file contents is ⌥⌘F on a Mac and Ctrl+Shift+F elsewhere.</summary>
    public static KeyGesture SearchContentsGesture => IsMac ? new KeyGesture(Key.F, KeyModifiers.Meta | KeyModifiers.Alt)
                                                            : new KeyGesture(Key.F, Command | KeyModifiers.Shift);

    /// <summary>
    /// Names the keys of SearchContentsGesture.
    /// </summary>
    public static string SearchContentsTip => IsMac ? "Search File Contents (⌥⌘F)" : "Search file contents (Ctrl+Shift+F)";

    #endregion

    #region Window keys

    /// <summary>Explorer's Back is Alt+Left and its Up is Alt+Up; Finder's Back is ⌘[.</summary>
    public static KeyGesture ExplorerBackGesture => new(Key.Left, KeyModifiers.Alt);

    /// <summary>
    /// Used both in WindowKeyGestures, for Up, and in the welcome table outside a Mac.
    /// </summary>
    public static KeyGesture ExplorerUpGesture => new(Key.Up, KeyModifiers.Alt);

    /// <summary>
    /// ⌘[. Both WindowKeyGestures and the Mac welcome table refer to it.
    /// </summary>
    public static KeyGesture FinderBackGesture => new(Key.OemOpenBrackets, KeyModifiers.Meta);

    /// <summary>
    /// ⌘]. Maps to Forward in WindowKeyGestures.
    /// </summary>
    public static KeyGesture FinderForwardGesture => new(Key.OemCloseBrackets, KeyModifiers.Meta);

    /// <summary>Finder's Enclosing Folder is ⌘↑ and its Go to Folder ⇧⌘G.</summary>
    public static KeyGesture FinderEnclosingFolderGesture => new(Key.Up, KeyModifiers.Meta);

    /// <summary>
    /// ⇧⌘G. Maps to EditAddress, so it opens the address for typing.
    /// </summary>
    public static KeyGesture FinderGoToFolderGesture => new(Key.G, KeyModifiers.Meta | KeyModifiers.Shift);

    /// <summary>Every keystroke that acts on the window, Explorer's and Finder's alike.</summary>
    public static (KeyGesture Gesture, WindowKey Key)[] WindowKeyGestures { get; } =
    [
        (ExplorerBackGesture, WindowKey.Back),
        (new KeyGesture(Key.Right, KeyModifiers.Alt), WindowKey.Forward),
        (ExplorerUpGesture, WindowKey.Up),
        (new KeyGesture(Key.F5), WindowKey.Refresh),
        (new KeyGesture(Key.L, KeyModifiers.Control), WindowKey.EditAddress),
        (PreviewGesture, WindowKey.TogglePreview),                       // ⇧⌘P / Alt+P
        (AskGesture, WindowKey.ToggleAsk),                               // ⇧⌘J / Ctrl+Shift+J
        (NewFolderGesture, WindowKey.NewFolder),
        (NewWindowGesture, WindowKey.NewWindow),                         // ⌘N / Ctrl+N
        (PinGesture, WindowKey.Pin),                                     // ⌃⌘T / Ctrl+Shift+Q
        (IconsGesture, WindowKey.Icons),
        (DetailsGesture, WindowKey.Details),
        // Finder's own spellings: Back, Forward, enclosing folder, go to folder, eject.
        (FinderBackGesture, WindowKey.Back),
        (FinderForwardGesture, WindowKey.Forward),
        (FinderEnclosingFolderGesture, WindowKey.Up),
        (FinderGoToFolderGesture, WindowKey.EditAddress),
        (new KeyGesture(Key.E, KeyModifiers.Meta), WindowKey.Eject)
    ];

    /// <summary>The window key this keystroke stands for, or null.</summary>
    public static WindowKey? WindowKeyFor(KeyEventArgs e) =>
        WindowKeyGestures.FirstOrDefault(entry => entry.Gesture.IsPressed(e)) is { Gesture: not null } hit ? hit.Key : null;

    /// <summary>Whether a window key still acts while something is being typed. The address, the panes and a new
    /// window always do; in a field, Refresh does too, and outside a Mac so do Alt with Back, Forward and Up.</summary>
    public static bool ActsWhileTyping(WindowKey key, Typing typing, KeyModifiers modifiers) => typing switch
    {
        Typing.No => true,
        _ when key is WindowKey.EditAddress or WindowKey.TogglePreview or WindowKey.ToggleAsk or WindowKey.NewWindow => true,
        Typing.InField => key == WindowKey.Refresh
            || (!IsMac && (key is WindowKey.Back or WindowKey.Forward or WindowKey.Up) && modifiers == KeyModifiers.Alt),
        _ => false
    };

    /// <summary>Whether a place key still acts while something is being typed: everywhere but in text.</summary>
    public static bool GoesToPlaceWhileTyping(Typing typing) => typing != Typing.InText;

    #endregion

    #region Address bar and place gestures

    /// <summary>Explorer's keys for the address bar, Alt+D and F4; none on a Mac.</summary>
    public static KeyGesture[] MoreAddressGestures => IsMac ? [] : [
        new KeyGesture(Key.D, KeyModifiers.Alt),
        new KeyGesture(Key.F4)
    ];

    /// <summary>Finder's Go menu keys for its standard places.</summary>
    public static (KeyGesture Gesture, RootLocationKind Place)[] FinderPlaceGestures { get; } =
    [
        (new KeyGesture(Key.O, KeyModifiers.Meta | KeyModifiers.Shift), RootLocationKind.Documents),
        (new KeyGesture(Key.D, KeyModifiers.Meta | KeyModifiers.Shift), RootLocationKind.Desktop),
        (new KeyGesture(Key.L, KeyModifiers.Meta | KeyModifiers.Alt), RootLocationKind.Downloads),
        (new KeyGesture(Key.H, KeyModifiers.Meta | KeyModifiers.Shift), RootLocationKind.Home),
        (new KeyGesture(Key.I, KeyModifiers.Meta | KeyModifiers.Shift), RootLocationKind.ICloudDrive),
        (new KeyGesture(Key.A, KeyModifiers.Meta | KeyModifiers.Shift), RootLocationKind.Applications)
    ];

    /// <summary>The place keys on offer: Finder's on a Mac, none elsewhere.</summary>
    public static (KeyGesture Gesture, RootLocationKind Place)[] GoToFolderGestures => IsMac ? FinderPlaceGestures : [];

    /// <summary>The menu heading for a standard place.</summary>
    public static string PlaceHeader(RootLocationKind place) => place switch
    {
        RootLocationKind.Documents => "Documents",
        RootLocationKind.Desktop => "Desktop",
        RootLocationKind.Downloads => "Downloads",
        RootLocationKind.Home => "Home",
        RootLocationKind.ICloudDrive => "iCloud Drive",
        RootLocationKind.Applications => "Applications",
        _ => throw new ArgumentOutOfRangeException(nameof(place), place, null)
    };

    #endregion

    #region Navigation headings and click behaviour

    /// <summary>
    /// These navigation headings are the same on every platform.
    /// </summary>
    public static string BackHeader => "Back";

    public static string ForwardHeader => "Forward";
    public static string EnclosingFolderHeader => "Enclosing Folder";
    public static string GoToFolderHeader => "Go to Folder…";

    /// <summary>Backspace goes back everywhere but on a Mac.</summary>
    public static bool BackspaceGoesBack => !IsMac;

    /// <summary>The modifier that opens a clicked folder in a new tab.</summary>
    public static KeyModifiers NewTabClickModifier => Command;

    /// <summary>The modifier that toggles an item's selection.</summary>
    public static KeyModifiers ToggleSelectionModifier => Command;

    /// <summary>Whether the selection is painted in the system accent colour, as on a Mac and on Windows.</summary>
    public static bool SelectionFollowsSystemAccent => IsMac || OperatingSystem.IsWindows();

    /// <summary>A Mac draws keyboard focus in the accent colour.</summary>
    public static bool FocusRingInAccent => IsMac;

    /// <summary>Control-click opens the context menu on a Mac.</summary>
    public static bool ControlClickOpensContextMenu => IsMac;

    /// <summary>Option reveals the alternate menu items there.</summary>
    public static bool OptionShowsAlternateMenuItems => IsMac;

    #endregion
}
