using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using TorleVan.Core.Models;
using TorleVan.Desktop.Views;
using TorleVan.ViewModels;
using static TorleVan.Tests.Desktop.TestApp;

namespace TorleVan.Tests.Desktop;

public class DialogTests
{
    [AvaloniaFact]
    public void Option_turns_keep_both_into_merge_and_the_answer_closes_the_window()
    {
        var question = new NameConflictViewModel(new NameConflict("/a/Photos", "/b/Photos", true, true), move: false, finder: true);
        var window = new NameConflictWindow { DataContext = question };
        window.Show();

        window.KeyPress(Key.LeftAlt, RawInputModifiers.Alt, PhysicalKey.AltLeft, null);
        Assert.True(window.MergeButton.IsVisible);
        Assert.False(window.KeepBothButton.IsVisible);
        Click(window.MergeButton);

        Assert.Equal(NameConflictAnswer.Merge, question.Answer);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public void Typing_into_find_shows_the_new_names_and_rename_takes_them()
    {
        var rename = new RenameItemsViewModel(
            [new RenameSource("/x/a.txt", "a.txt", 1), new RenameSource("/x/b.txt", "b.txt", 1)], _ => false);
        var window = new RenameItemsWindow { DataContext = rename };
        window.Show();

        // The window opens with the keyboard in the Find box.
        window.KeyTextInput(".");
        var shown = window.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        Assert.Contains("atxt", shown);
        Assert.Contains("btxt", shown);
        Click(window.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, "Rename")));

        Assert.Equal(["atxt", "btxt"], rename.Result);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task Enter_cancels_a_confirmation_and_only_the_button_confirms()
    {
        var owner = new Window();
        owner.Show();
        var confirmation = new Confirmation("Delete “a.txt”?", "It can't be undone.", "Delete");

        var window = new ConfirmWindow { DataContext = confirmation };
        var answer = window.ShowDialog<bool?>(owner);
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.False(await answer);

        window = new ConfirmWindow { DataContext = confirmation };
        answer = window.ShowDialog<bool?>(owner);
        Assert.Equal("Delete", window.ConfirmButton.Content);
        Click(window.ConfirmButton);
        Assert.True(await answer);
    }

    [AvaloniaFact]
    public void The_error_window_continues_on_enter_and_quits_only_on_quit()
    {
        ErrorWindow Open(out List<string> quits)
        {
            var error = new ErrorViewModel("Boom", null, appQuit: false, _ => Task.CompletedTask, macWording: false);
            var window = new ErrorWindow { DataContext = error };
            var asked = quits = [];
            window.QuitRequested += (_, _) => asked.Add("quit");
            window.Show();
            return window;
        }

        var window = Open(out var quits);
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.False(window.IsVisible);
        Assert.Empty(quits);

        window = Open(out quits);
        Click(window.QuitButton);
        Assert.False(window.IsVisible);
        Assert.Equal(["quit"], quits);
    }
}
