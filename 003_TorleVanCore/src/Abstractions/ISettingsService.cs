/*
 * Declares loading and saving the whole AppSettings object at once.
 */
using TorleVan.Core.Models;

namespace TorleVan.Core.Abstractions;

public interface ISettingsService
{
    AppSettings Load();
    void Save(AppSettings settings);
}
