using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using TorleVan.Infrastructure.Platform;

namespace TorleVan.Infrastructure.Ai.Keys;

/// <summary>
/// The freedesktop Secret Service (GNOME Keyring, KWallet), through libsecret's
/// <c>secret-tool</c>. The key goes to it on standard input, never on a command line. When
/// the tool or the service is missing the store is unavailable, so FallbackKeyStore keeps the
/// key in memory instead.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxSecretKeyStore : IAiKeyStore
{
    private readonly string _tool;

    public LinuxSecretKeyStore() : this("secret-tool") { }

    internal LinuxSecretKeyStore(string tool) => _tool = tool;

    public bool IsPersistent => true;

    public async Task<string?> GetAsync(AiProviderKind provider, CancellationToken cancellationToken = default)
    {
        var (exitCode, output, error) = await RunAsync(["lookup"], provider, null, cancellationToken);
        // Nothing stored is exit code 1 with nothing said; any message is a failure.
        if (exitCode == 0) return output.Length > 0 ? output : null;
        return error.Length == 0 ? null : throw Failure("read", error);
    }

    public async Task SaveAsync(AiProviderKind provider, string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var (exitCode, _, error) = await RunAsync(["store", "--label=" + AiKeyNames.Label(provider)], provider, key, cancellationToken);
        if (exitCode != 0) throw Failure("save", error);
    }

    public async Task DeleteAsync(AiProviderKind provider, CancellationToken cancellationToken = default)
    {
        // Clearing a key that was never stored succeeds quietly.
        var (exitCode, _, error) = await RunAsync(["clear"], provider, null, cancellationToken);
        if (exitCode != 0) throw Failure("delete", error);
    }

    private async Task<(int ExitCode, string Output, string Error)> RunAsync(
        string[] action, AiProviderKind provider, string? input, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(_tool)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var argument in action) start.ArgumentList.Add(argument);
        foreach (var value in new[] { "xdg:schema", AiKeyNames.Schema, "service", AiKeyNames.Service, "account", AiKeyNames.Account(provider) })
            start.ArgumentList.Add(value);

        HelperProcess helper;
        try
        {
            helper = HelperProcess.Start(start);
        }
        catch (Exception exception) when (exception is Win32Exception or IOException)
        {
            throw new KeyStoreUnavailableException("secret-tool can't be run, so the keyring can't be reached.");
        }

        using (helper)
        {
            var process = helper.Process;
            // Stopping the tool ends a wait on an unlock prompt nobody answers.
            await using var registration = cancellationToken.Register(helper.Stop);
            var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
            try
            {
                // The tool reads the secret until the end of its input, so no newline is added.
                if (input is not null) await process.StandardInput.WriteAsync(input);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // It ended without reading; its exit code and message say why.
            }
            var text = await output;
            var message = (await error).Trim();
            await process.WaitForExitAsync(CancellationToken.None);
            cancellationToken.ThrowIfCancellationRequested();
            return (process.ExitCode, text, message);
        }
    }

    /// <summary>
    /// A D-Bus failure (no session bus, no service that provides the secrets name) means there
    /// is no keyring to ask; anything else is the keyring saying no.
    /// </summary>
    private static Exception Failure(string what, string message) =>
        message.Contains("D-Bus", StringComparison.OrdinalIgnoreCase)
        || message.Contains("DBus", StringComparison.OrdinalIgnoreCase)
        || message.Contains(".service files", StringComparison.Ordinal)
        || message.Contains("Could not connect", StringComparison.OrdinalIgnoreCase)
            ? new KeyStoreUnavailableException(message)
            : new AiKeyStoreException($"The keyring couldn't {what} the key{(message.Length > 0 ? ": " + message : ".")}");
}
