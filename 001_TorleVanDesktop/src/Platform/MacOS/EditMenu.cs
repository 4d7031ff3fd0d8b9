/*
 * Builds a native Edit menu whose six items act on whatever has focus: a TextBox, a
 * SelectableTextBlock, or a file list's edit commands. The supplied function is called again on
 * every menu update and every click, so the target is never captured once and reused. CanDo
 * decides whether an item is enabled, HeaderFor gives its text, and Do runs the action. Do checks
 * CanDo again, so the item and a click always agree. TargetIn builds the EditTarget from a
 * window's current focus.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace TorleVan.Desktop.Platform.MacOS;

/// <summary>The native Edit menu (Cmd+Z/X/C/V/A).</summary>
public static class EditMenu
{
    public static NativeMenu Create(Func<EditTarget> target)
    {
        var items = new[]
        {
            (EditAction.Undo, new NativeMenuItem(PlatformUi.UndoHeader) { Gesture = PlatformUi.UndoGesture }),
            (EditAction.Redo, new NativeMenuItem(PlatformUi.RedoHeader) { Gesture = PlatformUi.RedoGesture }),
            (EditAction.Cut, new NativeMenuItem(PlatformUi.CutHeader) { Gesture = PlatformUi.CutGesture }),
            (EditAction.Copy, new NativeMenuItem(PlatformUi.CopyHeader) { Gesture = PlatformUi.CopyGesture }),
            (EditAction.Paste, new NativeMenuItem(PlatformUi.PasteHeader) { Gesture = PlatformUi.PasteGesture }),
            (EditAction.SelectAll, new NativeMenuItem(PlatformUi.SelectAllHeader) { Gesture = PlatformUi.SelectAllGesture }),
        };
        foreach (var (action, item) in items)
        {
            // Items stay disabled until the first NeedsUpdate recomputes them.
            item.IsEnabled = false;
            // The target is read at click time, so the action applies to the current focus and not
            // the focus when the menu was built.
            item.Click += (_, _) => Do(action, target());
        }

        var menu = new NativeMenu();
        // The order follows the array: Undo and Redo sit above the separator, and the clipboard
        // actions and Select All sit below it.
        menu.Add(items[0].Item2);
        menu.Add(items[1].Item2);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(items[2].Item2);
        menu.Add(items[3].Item2);
        menu.Add(items[4].Item2);
        menu.Add(items[5].Item2);
        menu.NeedsUpdate += (_, _) =>
        {
            // One snapshot is used for all six items, so their enabled states and headers reflect
            // the same focus.
            var now = target();
            foreach (var (action, item) in items)
            {
                item.IsEnabled = CanDo(action, now);
                item.Header = HeaderFor(action, now);
            }
        };
        return menu;
    }

    /// <summary>Whether focus is a plain text box (typing path) rather than the file list (command path).</summary>
    public static bool IsText(object? focused) =>
        focused is TextBox or SelectableTextBlock;

    // ---- per-action eligibility, so the item and a click agree

    public static bool CanDo(EditAction action, EditTarget target)
    {
        if (target.Focused is TextBox text)
        {
            // The default arm is Select All, which is enabled only when the box holds some text.
            return action switch
            {
                EditAction.Undo => text.CanUndo,
                EditAction.Redo => text.CanRedo,
                EditAction.Cut => text.CanCut,
                EditAction.Copy => text.CanCopy,
                EditAction.Paste => text.CanPaste,
                _ => !string.IsNullOrEmpty(text.Text),
            };
        }
        if (target.Focused is SelectableTextBlock label)
        {
            // Copy needs a non-empty selection; for example, SelectionStart 3 with SelectionEnd 3
            // leaves it disabled.
            return action switch
            {
                EditAction.Copy => label.SelectionStart != label.SelectionEnd,
                EditAction.SelectAll => !string.IsNullOrEmpty(label.Text),
                _ => false,
            };
        }

        // Cut, Copy and Paste on the file list need that list to hold the keyboard, while Undo,
        // Redo and Select All do not.
        if (action is EditAction.Cut or EditAction.Copy or EditAction.Paste && !target.FileListHasKeyboard)
            return false;
        // With no file pane, Files is null and every action reports false.
        return target.Files?.CommandFor(action).CanExecute(null) ?? false;
    }

    /// <summary>The focused element and the pane whose file list has focus, on the given window.</summary>
    public static EditTarget TargetIn(TopLevel? front, Func<IInputElement?, (FileEdits Edits, bool HasKeyboard)?> files)
    {
        // With no window, the default target has null focus and null Files, so CanDo disables
        // every item.
        if (front is null)
            return default;
        var focused = front.FocusManager?.GetFocusedElement();
        // Conservative: if focus looks to belong elsewhere, offer nothing.
        if (focused is Visual visual && TopLevel.GetTopLevel(visual) != front)
            focused = null;
        // If no file pane matches the focus, the target carries no file commands, so only a
        // focused text element can enable items.
        return files(focused) is { } found
            ? new EditTarget(focused, found.Edits, found.HasKeyboard)
            : new EditTarget(focused, null, true);
    }

    public static void Do(EditAction action, EditTarget target)
    {
        // This guards a click whose state changed after the last menu update.
        if (!CanDo(action, target))
            return;
        if (target.Focused is TextBox text)
        {
            switch (action)
            {
                case EditAction.Undo: text.Undo(); break;
                case EditAction.Redo: text.Redo(); break;
                case EditAction.Cut: text.Cut(); break;
                case EditAction.Copy: text.Copy(); break;
                case EditAction.Paste: text.Paste(); break;
                default: text.SelectAll(); break;
            }
        }
        else if (target.Focused is SelectableTextBlock label)
        {
            // CanDo allows only Copy and Select All on a label, so the else branch is always
            // Select All.
            if (action == EditAction.Copy) label.Copy();
            else label.SelectAll();
        }
        else
            target.Files?.CommandFor(action).Execute(null);
    }

    /// <summary>The item header — states the edit on plain text, names the target's.</summary>
    public static string HeaderFor(EditAction action, EditTarget target) => action switch
    {
        EditAction.Undo when target.Focused is TextBox { CanUndo: true } => PlatformUi.UndoTypingHeader,
        EditAction.Undo when target.Focused is TextBox or SelectableTextBlock => PlatformUi.UndoHeader,
        EditAction.Undo => target.Files?.UndoText ?? PlatformUi.UndoHeader,
        EditAction.Redo when target.Focused is TextBox { CanRedo: true } => PlatformUi.RedoTypingHeader,
        EditAction.Redo when target.Focused is TextBox or SelectableTextBlock => PlatformUi.RedoHeader,
        EditAction.Redo => target.Files?.RedoText ?? PlatformUi.RedoHeader,
        EditAction.Cut => PlatformUi.CutHeader,
        EditAction.Copy => PlatformUi.CopyHeader,
        EditAction.Paste => PlatformUi.PasteHeader,
        _ => PlatformUi.SelectAllHeader,
    };
}
