using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.ViewModels;

namespace TorleVan.Tests.ViewModels;

public class AskTests
{
    private static readonly FolderContextItem Report = new(3, "docs/report.pdf", "/f/docs/report.pdf", false, false, 10, DateTime.Now, "PDF", []);
    private static readonly FolderContextItem Notes = new(7, "notes.txt", "/f/notes.txt", false, false, 10, DateTime.Now, "Text", []);

    [Fact]
    public void AnAnswerIsLaidOutInBlocksWithItsCitationsAsTheFilesSent()
    {
        var blocks = AskAnswer.Parse(
            AskAnswer.Clean("Two files:\r\n\r\n- **Big** [f3, F7]\n- lost [f9]\n\n```\n[f3]\n```\n"),
            new Dictionary<int, FolderContextItem> { [3] = Report, [7] = Notes });

        Assert.Equal([AskBlockKind.Paragraph, AskBlockKind.ListItem, AskBlockKind.ListItem, AskBlockKind.Code], blocks.Select(block => block.Kind));
        Assert.Equal(
            [(AskInlineKind.Text, "Big", true, null), (AskInlineKind.Text, " ", false, null), (AskInlineKind.File, "report.pdf", false, Report),
             (AskInlineKind.Text, ", ", false, null), (AskInlineKind.File, "notes.txt", false, Notes)],
            blocks[1].Inlines.Select(inline => (inline.Kind, inline.Text, inline.IsBold, inline.File)));
        // A number among none of the files sent, and anything in code, stays as written.
        Assert.DoesNotContain(blocks[2].Inlines.Concat(blocks[3].Inlines), inline => inline.File is not null);
        Assert.Equal("Two files:\n\n• Big report.pdf, notes.txt\n• lost [f9]\n\n[f3]", AskAnswer.ToPlainText(blocks));
    }

    [Fact]
    public async Task AskingAboutAnAllowedFolderSendsItOnceAndShowsTheAnswerWithItsFiles()
    {
        List<AiRequest> sent = [];
        var settings = new AppSettings
        {
            AiAccounts = [new AiAccount(AiProviderKind.Claude, "model")],
            AiAllowedFolders = [new AiAllowedFolder("/f", FolderContextLevel.NamesOnly, DateTimeOffset.Now, "id")],
        };
        var store = Fake<ISettingsService>.Of(("Load", _ => settings));
        var provider = Fake<IAiProvider>.Of(("get_Kind", _ => AiProviderKind.Claude), ("get_Name", _ => "Claude"), ("AskAsync", a =>
        {
            sent.Add((AiRequest)a[1]!);
            ((Action<string>)a[2]!)("See ");
            ((Action<string>)a[2]!)("[f3].");
            return Task.FromResult(new AiAnswer("See [f3].", new AiUsage(100, 5)));
        }));
        var contexts = Fake<IFolderContextService>.Of(("BuildAsync", a => Task.FromResult(new FolderContext
        {
            Folder = (string)a[0]!, Level = ((FolderContextOptions)a[1]!).Level, Items = [Report], LeftOut = [], Text = "[f3] docs/report.pdf",
        })));
        var keys = Fake<IAiKeyStore>.Of(("GetAsync", _ => Task.FromResult<string?>("key")));
        var ai = new AskAiServices(new AiConnections(keys, [provider], store), contexts, new AiFolderPermissions(store, _ => "id"), "/home");
        using var pane = new AskPaneViewModel(ai, (_, _, _) => throw new InvalidOperationException("no review for an allowed folder"));
        FolderContextItem? chosen = null;
        pane.FileChosen += (_, file) => chosen = file;

        pane.ShowFolder("/f", "f");
        pane.Question = " What is here? ";
        await pane.AskCommand.ExecuteAsync(null);
        pane.Question = "And else?";
        await pane.AskCommand.ExecuteAsync(null);

        Assert.Null(pane.Problem);
        Assert.Equal(["What is here?", "And else?"], pane.Turns.Select(turn => turn.Question));
        Assert.Equal("Answered by Claude", pane.Turns[0].Footer);
        var cited = pane.Turns[0].Blocks.Single().Inlines.Single(inline => inline.File is not null);
        pane.ChooseFileCommand.Execute(cited.File);
        Assert.Same(Report, chosen);
        // The folder goes with the first question only; the second carries the conversation so far.
        Assert.Equal([AiRole.User, AiRole.Assistant, AiRole.User], sent[1].Messages.Select(message => message.Role));
        Assert.Contains("[f3] docs/report.pdf", sent[1].Messages[0].Text);
        Assert.Equal("And else?", sent[1].Messages[2].Text);
        Assert.True(pane.CanReview);
    }
}
