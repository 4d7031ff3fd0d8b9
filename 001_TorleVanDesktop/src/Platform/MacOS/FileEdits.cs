namespace TorleVan.Desktop.Platform.MacOS;

using System.Windows.Input;
using TorleVan.ViewModels;

/// <summary>
///     The tab's file-list edit commands for the Edit menu. ViewModel commands, not
///     the Content's methods — those need the MainWindow.
/// </summary>
public sealed record FileEdits(
    ICommand Undo, ICommand Redo,
    ICommand Cut, ICommand Copy, ICommand Paste, ICommand SelectAll,
    string UndoText, string RedoText)
{
    /// <summary>Captures the tab's current commands and undo/redo labels.</summary>
    public static FileEdits For(MainViewModel tab) => new(
        tab.UndoCommand, tab.RedoCommand,
        tab.CutCommand, tab.CopyCommand, tab.PasteCommand,
        tab.FileList.SelectAllCommand,
        tab.UndoText, tab.RedoText);

    /// <summary>
    /// Any value not listed, including an undefined one, maps to SelectAll.
    /// </summary>
    public ICommand CommandFor(EditAction action) => action switch
    {
        EditAction.Undo => Undo,
        EditAction.Redo => Redo,
        EditAction.Cut => Cut,
        EditAction.Copy => Copy,
        EditAction.Paste => Paste,
        _ => SelectAll
    };
}
