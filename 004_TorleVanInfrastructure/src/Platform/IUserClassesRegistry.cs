namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// The current user's HKCU\Software\Classes keys, as the folder-verb handler uses them. Keys
/// are relative to Software\Classes; a null value name is the key's default value. Writes
/// throw IOException.
/// </summary>
internal interface IUserClassesRegistry
{
    string? GetValue(string key, string? name);
    void SetValue(string key, string? name, string value);
    void DeleteValue(string key, string? name);
    void DeleteTree(string key);
    void DeleteIfEmpty(string key);
    void NotifyAssociationsChanged();
}
