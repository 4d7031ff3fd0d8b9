namespace TorleVan.Core.Models;

/// <summary>
/// Where this app's network reach goes, and why — the fence behind its privacy promise
/// ("nothing goes anywhere unless you ask"). Everything the app puts on the wire, in the core
/// and the shells, passes MayConnect first; every launch into a browser checks BrowserHosts.
/// A new door is added here, with its reason, before a line of code reaches it — the
/// privacy-disclosure source lists these two maps.
/// </summary>
public static class NetworkDoor
{
    // What the app puts on the wire — host (idn) → why.
    public static IReadOnlyDictionary<string, string> ConnectHosts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["fileapp.example"] = "Check for Updates: version.json, a plain GET (no id, query or cookie)",
        ["api.anthropic.com"] = "Ask AI with Claude, when the user asks",
        ["api.openai.com"] = "Ask AI with ChatGPT, when the user asks",
        ["generativelanguage.googleapis.com"] = "Ask AI with Gemini, when the user asks",
    };

    // What may be opened in a browser — host (idn) → why.
    public static IReadOnlyDictionary<string, string> BrowserHosts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["fileapp.example"] = "the website: About, an update's download page and release notes; feedback@ by e-mail",
        ["github.com"] = "Send Feedback and Report a Problem: the public feedback repository's issue forms",
        ["console.anthropic.com"] = "Ask AI's Settings: where Claude keys are made",
        ["platform.openai.com"] = "Ask AI's Settings: where OpenAI keys are made",
        ["aistudio.google.com"] = "Ask AI's Settings: where Gemini keys are made",
    };

    // https, default port, no user info, and a host on the app's list — anything else
    // (another host, plain http, a credential in the URL, a port, a name spelled to dodge
    // the list) never leaves.
    public static bool MayConnect(Uri address) =>
        address.IsAbsoluteUri && address.Scheme == Uri.UriSchemeHttps && address.IsDefaultPort
        && string.IsNullOrEmpty(address.UserInfo) && ConnectHosts.ContainsKey(address.IdnHost);
}
