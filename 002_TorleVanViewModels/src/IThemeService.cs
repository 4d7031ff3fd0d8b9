/*
 * Exposes applying an AppTheme and a Changed event whose argument is an AppTheme.
 */
using TorleVan.Core.Models;

namespace TorleVan.ViewModels;

public interface IThemeService
{
    void Apply(AppTheme theme);
    event EventHandler<AppTheme>? Changed;
}
