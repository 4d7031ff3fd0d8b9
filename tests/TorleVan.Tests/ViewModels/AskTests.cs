/*
 * Checks the ask pane from two ends. First, how an answer's text is split into blocks and inlines,
 * with its citations turned into the files they name. Second, how a question about an allowed
 * folder goes through the real connection, context and permission services to a provider and back.
 * The folder test builds a temporary folder, a provider that records each request and streams its
 * reply in two pieces, a saved key, an account and a folder permission, then asks twice. It checks
 * the pane's turns, the requests recorded and the file-chosen event.
 */
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure;
using TorleVan.Infrastructure.Ai.Context;
using TorleVan.Infrastructure.Ai.Keys;
using TorleVan.ViewModels;

namespace TorleVan.Tests.ViewModels;

public class AskTests
{
    /// <summary>
    /// Report and Notes are keyed 3 and 7 in the dictionary given to Parse. A citation [fN] becomes
    /// a file only when N is one of those keys, so [f9] finds nothing.
    /// </summary>
    private static readonly FolderContextItem Report = new(3, "docs/report.pdf", "/f/docs/report.pdf", false, false, 10, DateTime.Now, "PDF", []);
    private static readonly FolderContextItem Notes = new(7, "notes.txt", "/f/notes.txt", false, false, 10, DateTime.Now, "Text", []);

    [Fact]
    public void AnAnswerIsLaidOutInBlocksWithItsCitationsAsTheFilesSent()
    {
        // Clean is applied before Parse. The expected plain text shows the input's CRLF breaks
        // coming out as plain newlines.
        var blocks = AskAnswer.Parse(
            AskAnswer.Clean("Two files:\r\n\r\n- **Big** [f3, F7]\n- lost [f9]\n\n```\n[f3]\n```\n"),
            new Dictionary<int, FolderContextItem> { [3] = Report, [7] = Notes });

        // Blank lines split the text into a paragraph, two list items and the fenced code.
        Assert.Equal([AskBlockKind.Paragraph, AskBlockKind.ListItem, AskBlockKind.ListItem, AskBlockKind.Code], blocks.Select(block => block.Kind));
        // The double asterisks become one bold text inline. The group [f3, F7] becomes two file
        // inlines joined by the comma text, so the letter is matched in either case. Each file
        // shows only the last part of its path, so docs/report.pdf shows report.pdf.
        Assert.Equal(
            [(AskInlineKind.Text, "Big", true, null), (AskInlineKind.Text, " ", false, null), (AskInlineKind.File, "report.pdf", false, Report),
             (AskInlineKind.Text, ", ", false, null), (AskInlineKind.File, "notes.txt", false, Notes)],
            blocks[1].Inlines.Select(inline => (inline.Kind, inline.Text, inline.IsBold, inline.File)));
        // A number among none of the files sent, and anything in code, stays as written.
        Assert.DoesNotContain(blocks[2].Inlines.Concat(blocks[3].Inlines), inline => inline.File is not null);
        // Plain text puts a bullet before each list item, writes file inlines as their names and
        // drops the code fence but keeps its content.
        Assert.Equal("Two files:\n\n• Big report.pdf, notes.txt\n• lost [f9]\n\n[f3]", AskAnswer.ToPlainText(blocks));
    }

    [Fact]
    public async Task AskingAboutAnAllowedFolderSendsItOnceAndShowsTheAnswerWithItsFiles()
    {
        // The temporary root holds the folder f and the settings file, and the finally block
        // deletes all of it.
        string root = Directory.CreateTempSubdirectory("torlevan-ask-").FullName, folder = Path.Combine(root, "f");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "report.txt"), "quarterly figures");
        try
        {
            // Every request the provider gets, in order, so the second turn's history can be
            // checked.
            List<AiRequest> sent = [];
            // The provider cites the first item of the list it was sent.
            var provider = Fake<IAiProvider>.Of(("get_Kind", _ => AiProviderKind.Claude), ("get_Name", _ => "Claude"), ("AskAsync", a =>
            {
                // AskAsync's arguments are read by position: the request at index 1 and the
                // streaming callback at index 2.
                var request = (AiRequest)a[1]!;
                sent.Add(request);
                // Takes the first [f digits] token from the first message's text. With only
                // report.txt in the folder, that token is the one naming it.
                string cite = System.Text.RegularExpressions.Regex.Match(request.Messages[0].Text, @"\[f\d+\]").Value;
                ((Action<string>)a[2]!)("See ");
                ((Action<string>)a[2]!)(cite + ".");
                // The final answer text equals the two streamed pieces joined.
                return Task.FromResult(new AiAnswer("See " + cite + ".", new AiUsage(100, 5)));
            }));
            var settings = new JsonSettingsService(Path.Combine(root, "settings.json"));
            var contexts = new FolderContextService(new System.IO.Abstractions.FileSystem());
            var keys = new SessionKeyStore();
            var connections = new AiConnections(keys, [provider], settings);
            // A key and an account for the provider's kind are both set before asking, so the pane
            // has a configured connection.
            await keys.SaveAsync(AiProviderKind.Claude, "key");
            settings.Save(settings.Load() with { AiAccounts = [new AiAccount(AiProviderKind.Claude, "model")] });
            var permissions = new AiFolderPermissions(settings, contexts.GetFolderId, root);
            // The folder is allowed at the names-only level beforehand, which is why the review
            // callback below must never run.
            await permissions.AllowAsync(folder, FolderContextLevel.NamesOnly, DateTimeOffset.Now);
            using var pane = new AskPaneViewModel(new AskAiServices(connections, contexts, permissions, root),
                (_, _, _) => throw new InvalidOperationException("an allowed folder needs no review"));
            FolderContextItem? chosen = null;
            pane.FileChosen += (_, file) => chosen = file;

            pane.ShowFolder(folder, "f");
            // The stored turn shows this question without its surrounding spaces.
            pane.Question = " What is here? ";
            await pane.AskCommand.ExecuteAsync(null);
            pane.Question = "And else?";
            await pane.AskCommand.ExecuteAsync(null);

            Assert.Null(pane.Problem);
            Assert.Equal(["What is here?", "And else?"], pane.Turns.Select(turn => turn.Question));
            Assert.Equal("Answered by Claude", pane.Turns[0].Footer);
            // "See [fN]." makes one block with exactly one file inline.
            var cited = pane.Turns[0].Blocks.Single().Inlines.Single(inline => inline.File is not null);
            Assert.Equal("report.txt", cited.Text);
            // Choosing the cited file raises FileChosen with the item for the real file on disk.
            pane.ChooseFileCommand.Execute(cited.File);
            Assert.Equal(Path.Combine(folder, "report.txt"), chosen?.FullPath);
            // The folder goes with the first question only; the second carries the conversation so far.
            Assert.Equal([AiRole.User, AiRole.Assistant, AiRole.User], sent[1].Messages.Select(message => message.Role));
            // The first message of the second request still carries the folder listing that names
            // report.txt.
            Assert.Contains("report.txt", sent[1].Messages[0].Text);
            Assert.Equal("And else?", sent[1].Messages[2].Text);
            Assert.True(pane.CanReview);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
