namespace TorleVan.Desktop.Platform.MacOS;

using Avalonia.Input;

/// <summary>What the Edit menu acts on: the focused element, the tab's file edits, and whether the file list has the keyboard.</summary>
public readonly record struct EditTarget(IInputElement? Focused, FileEdits? Files, bool FileListHasKeyboard = true);

/// <summary>The Edit menu's actions.</summary>
public enum EditAction { Undo, Redo, Cut, Copy, Paste, SelectAll }
