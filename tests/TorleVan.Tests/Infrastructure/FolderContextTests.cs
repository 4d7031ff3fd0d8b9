using System.IO.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure.Ai.Context;

namespace TorleVan.Tests.Infrastructure;

public sealed class FolderContextTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torlevan-context-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task TextIsSentButHiddenFilesAndSecretsAreLeftOut()
    {
        File.WriteAllText(Path.Combine(_folder, "notes.txt"), "meeting at noon");
        File.WriteAllText(Path.Combine(_folder, ".hidden.txt"), "private");
        File.WriteAllText(Path.Combine(_folder, "deploy.txt"), "aws AKIAABCDEFGHIJKLMNOP");
        File.WriteAllText(Path.Combine(_folder, "id_rsa"), "whatever");
        Directory.CreateDirectory(Path.Combine(_folder, ".git"));

        var context = await new FolderContextService(new FileSystem(), newBoundary: () => "B").BuildAsync(
            _folder, new FolderContextOptions(FolderContextLevel.NamesAndText), TestContext.Current.CancellationToken);

        Assert.Equal(["deploy.txt", "id_rsa", "notes.txt"], context.Items.Select(item => item.RelativePath));
        Assert.Equal(
            [new(".git", FolderContextLeftOut.Hidden), new(".hidden.txt", FolderContextLeftOut.Hidden),
             new("id_rsa", FolderContextLeftOut.SecretName), new("deploy.txt", FolderContextLeftOut.SecretContent)],
            context.LeftOut);
        Assert.Equal([false, false, true], context.Items.Select(item => item.HasText));
        Assert.Contains("\n[f3] notes.txt — 15 bytes, modified ", context.Text);
        Assert.EndsWith("<<<f3 B\nmeeting at noon\nB f3>>>\n", context.Text);
        Assert.DoesNotContain("AKIA", context.Text);
        Assert.DoesNotContain("private", context.Text);
    }
}
