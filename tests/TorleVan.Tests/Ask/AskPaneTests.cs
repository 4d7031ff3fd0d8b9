using System.IO.Pipelines;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure;
using TorleVan.Infrastructure.Ai;
using TorleVan.Infrastructure.Ai.Context;
using TorleVan.Infrastructure.Ai.Keys;
using TorleVan.ViewModels;

namespace TorleVan.Tests.Ask;

/// <summary>
/// The Ask pane on the real connections, folder context and Claude provider, whose service is a
/// handler here: it takes only its key, and streams each answer as the test writes it.
/// </summary>
public sealed class AskPaneTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torlevan-ask-").FullName;
    private readonly Service _service = new();
    private readonly AiConnections _connections;
    private readonly FolderContextService _contexts = new(new System.IO.Abstractions.FileSystem());
    private readonly AiFolderPermissions _permissions;

    public AskPaneTests()
    {
        var settings = new JsonSettingsService(Path.Combine(_root, "settings.json"));
        _connections = new AiConnections(new SessionKeyStore(), [new ClaudeProvider(new HttpClient(_service))], settings);
        _permissions = new AiFolderPermissions(settings, _contexts.GetFolderId, _root);
    }

    public void Dispose() => Directory.Delete(_root, true);

    private sealed class Service : HttpMessageHandler
    {
        public string Key = "good";
        public string Sent = "";
        public TaskCompletionSource<PipeWriter> Answering = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Headers.GetValues("x-api-key").Single() != Key)
                return new(HttpStatusCode.Unauthorized) { Content = new StringContent("""{"type":"error","error":{"type":"authentication_error","message":"invalid x-api-key"}}""") };
            if (request.Method == HttpMethod.Get)
                return new(HttpStatusCode.OK) { Content = new StringContent("""{"data":[{"id":"claude-haiku-5-5","display_name":"Haiku"}]}""") };
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            Sent = body.RootElement.GetProperty("messages")[0].GetProperty("content").GetString()!;
            var pipe = new Pipe();
            Answering.SetResult(pipe.Writer);
            return new(HttpStatusCode.OK) { Content = new StreamContent(pipe.Reader.AsStream()) };
        }
    }

    private static byte[] Event(string json) => Encoding.UTF8.GetBytes("data: " + json + "\n\n");

    private static byte[] Words(string text) =>
        Event(JsonSerializer.Serialize(new { type = "content_block_delta", delta = new { type = "text_delta", text } }));

    // What the program's review window does, with the user choosing the text of documents and Allow once.
    private async Task<WhatWillBeSentViewModel?> ReviewAsync(string folder, string name, AiProviderKind kind, List<WhatWillBeSentViewModel> shown)
    {
        var screen = await WhatWillBeSentViewModel.CreateAsync(folder, name, kind, "Claude", _connections.ModelFor(kind)!, _root, _contexts, _permissions);
        shown.Add(screen);
        screen.SendsText = true;
        await screen.LoadAsync();
        screen.AllowOnceCommand.Execute(null);
        return screen;
    }

    [Fact(Timeout = 10000)]
    public async Task TheAnswerStreamsInAndCitesAFileOfWhatWasSentWithoutTheSecretOne()
    {
        string folder = Directory.CreateDirectory(Path.Combine(_root, "f")).FullName;
        File.WriteAllText(Path.Combine(folder, "report.txt"), "quarterly figures");
        File.WriteAllText(Path.Combine(folder, "deploy.txt"), "aws AKIAABCDEFGHIJKLMNOP");
        await _connections.ConnectAsync(AiProviderKind.Claude, "good", TestContext.Current.CancellationToken);
        List<WhatWillBeSentViewModel> shown = [];
        using var pane = new AskPaneViewModel(new AskAiServices(_connections, _contexts, _permissions, _root),
            (f, name, kind) => ReviewAsync(f, name, kind, shown));
        FolderContextItem? chosen = null;
        pane.FileChosen += (_, file) => chosen = file;
        pane.ShowFolder(folder, "f");
        pane.Question = "Where are the figures?";

        var asking = pane.AskCommand.ExecuteAsync(null);
        var answer = await _service.Answering.Task;
        await answer.WriteAsync(Words("The figures are in "), TestContext.Current.CancellationToken);
        while (pane.Turns is not [{ Answer: "The figures are in" }]) await Task.Delay(10, TestContext.Current.CancellationToken);
        string cite = Regex.Match(_service.Sent, @"\[f(\d+)\] report\.txt").Groups[1].Value;
        await answer.WriteAsync(Words($"[f{cite}]."), TestContext.Current.CancellationToken);
        await answer.WriteAsync(Event("""{"type":"message_stop"}"""), TestContext.Current.CancellationToken);
        await answer.CompleteAsync();
        await asking;

        Assert.Null(pane.Problem);
        Assert.Contains("quarterly figures", _service.Sent);
        Assert.DoesNotContain("AKIA", _service.Sent);
        Assert.Contains(new WhatWillBeSentRow("deploy.txt", "holds something like a key: its name only"), shown.Single().LeftOut);
        var cited = pane.Turns.Single().Blocks.Single().Inlines.Single(inline => inline.File is not null);
        Assert.Equal("report.txt", cited.Text);
        pane.ChooseFileCommand.Execute(cited.File);
        Assert.Equal(Path.Combine(folder, "report.txt"), chosen?.FullPath);
        // After a review the citation opens the item sent under its number now.
        chosen = null;
        await pane.ReviewCommand.ExecuteAsync(null);
        pane.ChooseFileCommand.Execute(cited.File);
        Assert.Equal(Path.Combine(folder, "report.txt"), chosen?.FullPath);
    }

    [Fact]
    public async Task ARefusedKeyIsNotKeptAndAKeyRefusedLaterIsReportedInThePane()
    {
        string folder = Directory.CreateDirectory(Path.Combine(_root, "f")).FullName;
        await _permissions.AllowAsync(folder, FolderContextLevel.NamesOnly, DateTimeOffset.Now);
        using var account = new AiAccountViewModel(_connections, AiProviderKind.Claude, _ => { }, _ => Task.FromResult(true)) { Key = "wrong" };
        await account.ConnectCommand.ExecuteAsync(null);
        Assert.Equal(("Claude didn't accept the key. Check it, or make a new one.", false), (account.Problem, account.IsConnected));

        account.Key = " good ";
        await account.ConnectCommand.ExecuteAsync(null);
        Assert.True(account.IsConnected);
        using var pane = new AskPaneViewModel(new AskAiServices(_connections, _contexts, _permissions, _root),
            (_, _, _) => throw new InvalidOperationException("an allowed folder needs no review"));
        pane.ShowFolder(folder, "f");
        _service.Key = "revoked";
        pane.Question = "What is here?";
        await pane.AskCommand.ExecuteAsync(null);

        Assert.Equal("Claude didn't accept the key. Check it, or make a new one.", pane.Problem);
        Assert.False(pane.IsBusy);
    }
}
