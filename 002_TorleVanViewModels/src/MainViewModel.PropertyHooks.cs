using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels {
	public partial class MainViewModel : ViewModelBase {
		/// <summary>
		/// A folder-change notification that arrived while busy is applied
		/// once the busy state clears.
		/// </summary>
		partial void OnIsBusyChanged(bool value) {
			// The flag is cleared only once there is a path to apply. With no current path it
			// stays set, and the next time busy clears it tries again.
			if (!value &&
			    _folderChangedWhileBusy) {
				String path;

				path = this.CurrentPath;
				if (path is not null) {
					// Cleared before the refresh starts, so a change reported during the apply
					// sets the flag anew. The refresh is fire-and-forget.
					_folderChangedWhileBusy = false;
					_ = this.ApplyFolderChangesAsync(path);
				}
			}
		}

		/// <summary>
		/// Follows the context folder's own changes and refreshes what depends
		/// on it.
		/// </summary>
		partial void OnContextFolderChanged(FolderNodeViewModel? oldValue, FolderNodeViewModel? newValue) {
			// Unhooking the old folder first keeps at most one folder feeding
			// OnContextFolderPropertyChanged. Otherwise a folder left behind would still drive the
			// context state.
			if (oldValue is not null) {
				oldValue.PropertyChanged -= this.OnContextFolderPropertyChanged;
			}

			if (newValue is not null) {
				newValue.PropertyChanged += this.OnContextFolderPropertyChanged;
			}

			// Both properties derive from ContextFolder, so they are raised here rather than by
			// the generated setter.
			this.OnPropertyChanged(nameof(this.CanPinContextFolder));
			this.OnPropertyChanged(nameof(this.IsContextFolderFavorite));
			this.OnContextFolderStateChanged();
		}

		// When the pane opens, the open preview steps out of its way; when it
		// closes again, it steps back in - even if it was closed meanwhile
		partial void OnShowAskPaneChanged(bool value) {
			if (value) {
				// Without an Ask VM the pane can never show its chat, so the
				// flag is reset at once.
				if (this.Ask is null) {
					// Cleared before the reset, because setting ShowAskPane to false re-enters
					// this handler with false. With the flag already off, that pass does not
					// reopen the preview.
					_previewBehindAsk = false;
					this.ShowAskPane = false;
					return;
				}

				if (this.Preview.IsOpen) {
					// Set before closing, so the close stays tied to the pane. A preview the user
					// closes afterwards is reopened anyway when the pane closes.
					_previewBehindAsk = true;
					this.Preview.IsOpen = false;
				}

				return;
			}

			// Only a preview this pane pushed aside is reopened. The flag is cleared first, so
			// each push reopens the preview at most once.
			if (_previewBehindAsk) {
				_previewBehindAsk = false;
				this.Preview.IsOpen = true;
			}
		}

		// Navigation runs on user actions only - our own tree selection is
		// programmatic and must stay side-effect-free
		partial void OnSelectedFolderChanged(FolderNodeViewModel? value) {
			// Placeholders and programmatic selection never navigate. Any assignment to
			// SelectedFolder made outside the sync flag does navigate.
			if (_isSyncingTreeSelection ||
			    value is null ||
			    value.IsPlaceholder) {
				return;
			}

			if (this.IsMissingFavorite(value)) {
				this.ShowMissingFavorite(value);
			} else {
				this.NavigateTo(value.FullPath);
				// Only a successful navigation updates this. A missing favorite leaves the
				// previously opened favorite in place.
				_openedFavorite = value.IsFavorite ? 
					value.FullPath : 
					null;
			}

			if (value.IsFavorite) {
				_specialFolders.RecheckFavorites();   // may have regained presence
			}
		}

		// The palette arrives already resolved (it is the control's value) -
		// there is no choice left to make here...
		partial void OnThemeChanged(AppTheme value) {
			_themeService.Apply(value);
			// The saved record is the loaded settings with only Theme replaced, so the other
			// stored values are written back as loaded.
			_settingsService.Save(_settingsService.Load() with { Theme = value });
		}
	}
}
