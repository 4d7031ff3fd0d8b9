namespace TorleVan.Infrastructure.Ai.Context;

using System.Text.RegularExpressions;

// File- and folder-level exclusions from the sent file.
// Absence of an exclusion is never user consent: the named-file escape can
// make a file that was never listed reachable, and it must not arrive holding a
// private key or an API token.
internal static partial class SecretRules
{
    /// <summary>
    /// Matched against single name segments, case-insensitively on every OS.
    /// </summary>
    private static readonly HashSet<string> PrivateFolders =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".ssh", ".gnupg", ".aws", ".azure", ".kube", ".docker",
            ".password-store", ".git", "node_modules", "gcloud"
        };

    private static readonly HashSet<string> SecretNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".netrc", "_netrc", ".npmrc", ".pypirc", ".git-credentials", ".pgpass",
            ".htpasswd", "credentials", "Login Data", "Login Data For Account",
            "Web Data", "Cookies", "logins.json", "key3.db", "key4.db",
            "cookies.sqlite", "signons.sqlite", "wallet.dat", "Local State",
            "application_default_credentials.json", ".vault-token", ".s3cfg",
            ".boto", "kubeconfig", "rclone.conf"
        };

    // A tfvars file commonly carries resource passwords as plain assignments,
    // and terraform.tfstate serializes resource state with the provider's
    // secrets in cleartext, so the extension decides their fate.
    private static readonly HashSet<string> SecretExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".pem", ".key", ".p8", ".ppk", ".p12", ".pfx", ".jks", ".keystore",
            ".mobileprovision", ".ovpn", ".kdbx", ".kdb", ".1pif", ".agilekeychain",
            ".opvault", ".tfvars", ".tfstate"
        };

    // Folders whose contents are never sent.
    public static bool IsPrivateFolder(string name) => PrivateFolders.Contains(name);

    // parentName is the name of the containing folder: a "config.json" counts as
    // a secret only inside a folder named .docker.
    public static bool IsSecretName(string name, string? parentName = null)
    {
        // Checks run from exact names to patterns; any one match excludes the file.
        if (SecretNames.Contains(name)) return true;
        // Catches ".env", ".env.local" and "prod.env", and also any name merely beginning with
        // ".env", such as ".envrc".
        if (name.StartsWith(".env", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".env", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("secrets.", StringComparison.OrdinalIgnoreCase)) return true;
        // Path.GetExtension takes only the last dot, so "a.tfvars.json" is not caught by the
        // extension list.
        if (SecretExtensions.Contains(Path.GetExtension(name)) ||
            name.Contains(".keychain", StringComparison.OrdinalIgnoreCase)) return true;

        // Matches "id_ed25519", "id_rsa.pub" and "id_ecdsa_sk", public keys included.
        if (SshKeyName().IsMatch(name)) return true;
        if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            if (name.StartsWith("credentials", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("service-account", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("service_account", StringComparison.OrdinalIgnoreCase)) return true;
        }

        // A null parentName never matches, so a bare "config.json" is allowed.
        return string.Equals(parentName, ".docker", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(name, "config.json", StringComparison.OrdinalIgnoreCase);
    }

    // These shapes have a low false-positive rate in source and configuration
    // text. A generic "secret=" detector is intentionally not accepted here.
    public static bool HasSecretContent(string text) => SecretText().IsMatch(text);

    [GeneratedRegex(
        @"^id_(rsa|dsa|ecdsa|ed25519)(_sk)?(\..*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SshKeyName();

    /// <summary>
    /// Case-sensitive on purpose: token prefixes such as "AKIA" or "ghp_" are fixed-case, and
    /// ignoring case would raise false positives. Matching anywhere in the text excludes the whole
    /// file.
    /// </summary>
    [GeneratedRegex(
        @"-----BEGIN [A-Z0-9 ]*PRIVATE KEY( BLOCK)?-----" +
        @"|\b(AKIA|ASIA)[0-9A-Z]{16}\b" +
        @"|\bsk-[A-Za-z0-9_\-]{20,}" +
        @"|\bxox[abposr]-[A-Za-z0-9\-]{10,}" +
        @"|\b(ghp|gho|ghu|ghs|ghr)_[A-Za-z0-9]{30,}" +
        @"|\bgithub_pat_[A-Za-z0-9_]{30,}" +
        @"|\bAIza[0-9A-Za-z_\-]{35}" +
        @"|\b[rs]k_live_[A-Za-z0-9]{16,}" +
        @"|\bglpat-[A-Za-z0-9_\-]{20,}" +
        @"|\bnpm_[A-Za-z0-9]{36}" +
        @"|\bGOCSPX-[A-Za-z0-9_\-]{20,}" +
        @"|AccountKey=[A-Za-z0-9+/=]{40,}",
        RegexOptions.CultureInvariant)]
    private static partial Regex SecretText();
}
