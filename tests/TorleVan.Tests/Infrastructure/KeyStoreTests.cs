using TorleVan.Core.Models;
using TorleVan.Infrastructure.Ai.Keys;

namespace TorleVan.Tests.Infrastructure;

public sealed class KeyStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torlevan-keys-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task WithNoSecretServiceKeysAreKeptForTheSession()
    {
        // secret-tool as it answers on a host with no keyring running.
        var tool = Path.Combine(_folder, "secret-tool");
        File.WriteAllText(tool, "#!/bin/sh\necho 'secret-tool: The name org.freedesktop.secrets was not provided by any .service files' >&2\nexit 1\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var store = new FallbackKeyStore(new LinuxSecretKeyStore(tool));

        await store.SaveAsync(AiProviderKind.Claude, "sk-test", TestContext.Current.CancellationToken);

        Assert.Equal("sk-test", await store.GetAsync(AiProviderKind.Claude, TestContext.Current.CancellationToken));
        Assert.False(store.IsPersistent);
    }
}
