namespace TorleVan.Core.Models;

/// <summary>
/// Why an item is named in a folder context without anything being read from it.
/// </summary>
public enum FolderContextLeftOut
{
    /// <summary>A hidden item.</summary>
    Hidden,

    /// <summary>A folder kept private.</summary>
    PrivateFolder,

    /// <summary>The name reads as a secret.</summary>
    SecretName,

    /// <summary>The content is a secret.</summary>
    SecretContent,

    /// <summary>A link to elsewhere.</summary>
    Link,

    /// <summary>A cloud-only placeholder whose data is not yet downloaded.</summary>
    CloudOnly,

    /// <summary>Could not be read.</summary>
    Unreadable,

    /// <summary>Deeper than the levels set for the context.</summary>
    TooDeep,

    /// <summary>Its text would go over the text budget.</summary>
    OverTextLimit,

    /// <summary>Its size is more than the size budget.</summary>
    TooLarge,

    /// <summary>Not on the folder's own disk.</summary>
    OtherDisk
}
