namespace TorleVan.Core.Models;

/// <summary>
/// Why an answer did not come.
/// </summary>
public enum AiErrorKind
{
    /// <summary>The key was refused.</summary>
    KeyRejected,

    /// <summary>The account has no credit left.</summary>
    NoCredit,

    /// <summary>The key is being used more often than the provider allows.</summary>
    RateLimited,

    /// <summary>The provider is overloaded.</summary>
    Busy,

    /// <summary>The provider did not answer at all.</summary>
    Unreachable,

    /// <summary>The model named is not one this provider offers.</summary>
    UnknownModel,

    /// <summary>
    /// Any failure that does not fit one of the kinds above.
    /// </summary>
    Other
}
