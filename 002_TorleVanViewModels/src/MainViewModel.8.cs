using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TorleVan.Core.Models;
using TorleVan.Core.Services;
using TorleVan.Core.Text;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using UIString = TorleVan.Core.Text.Strings;

namespace TorleVan.ViewModels {
	public partial class MainViewModel : ViewModelBase {

		// Selection gates everything that acts on an item.
		[RelayCommand(CanExecute = nameof(HasSelection))]
		private void OpenSelected() {
			if (this.SelectedItem is not null) {
				this.OpenItem(this.SelectedItem);
			}
		}

		[RelayCommand(CanExecute = nameof(HasSelection))]
		private async Task Cut() => 
			await this.RunGuardedAsync(async () => {
				await _clipboardService.CutAsync(this.GetSelectedPaths());
				this.StatusMessage = UIString.CutToClipboard;
			});

		[RelayCommand(CanExecute = nameof(HasSelection))]
		private async Task Copy() => 
			await this.RunGuardedAsync(async () => {
				await _clipboardService.CopyAsync(this.GetSelectedPaths());
				this.StatusMessage = UIString.CopiedToClipboard;
			});

		// CopyToClipboard/CutToClipboard hand the clipboard a native copy/move
		// payload with bare names; anything else (plain text, images, ...)
		// arrives as content and is saved into the current folder, continuing
		// its numbering...
		[RelayCommand(CanExecute = nameof(CanCreateHere))]
		private async Task Paste() {
			try {
				IReadOnlyList<String> paths;
				ClipboardKind kind;
				IReadOnlyList<ClipboardItemInfo> items;
				ClipboardItemInfo[] placed;

				(kind, paths, items) = await _clipboardService.GetAsync();
				// Empty with items still proceeds; only an empty kind with no items is ignored.
				if (kind == ClipboardKind.Empty &&
				    items.Count == 0) {
					return;
				}

				// Native paths CAN come back empty (pasteboard types every reader skips) -
				// a file payload with nothing readable behind it would otherwise "place" zero items with no status shown.
				if (paths.Count == 0 &&
				    items.Count == 0 &&
				    kind != ClipboardKind.Content) {
					this.StatusMessage = UIString.ClipboardFilesNotReadable;
					return;
				}

				// Move works on both platforms - macOS's "cut" is a copy-delete,
				// since the pasteboard has no move notion ...
				placed = await _artifactService.PlaceAsync(items, this.CurrentPath, kind switch {
					ClipboardKind.FileCut => ClipboardPlacement.Move,
					ClipboardKind.Content => ClipboardPlacement.Save,
					ClipboardKind.FullSystemClipboard => ClipboardPlacement.Save,
					_ => ClipboardPlacement.Copy,
				});
				// Reached when the placement produced nothing, such as content with nothing
				// savable.
				if (placed.Length == 0) {
					this.StatusMessage = UIString.ClipboardNothingToSave;
					return;
				}

				// Only a cut reports Pasted. Copies and saved content both report SavedItems.
				this.StatusMessage = kind switch {
					ClipboardKind.FileCut => UIString.Pasted.FormatWith(placed.Length),
					_ => UIString.SavedItems.FormatWith(placed.Length),
				};
				this.EnqueueRefresh(this.CurrentPath, placed.Select(i => i.Artifact!.FullPath));
			} catch (Exception exc) {
				_logger.Error(exc, UIString.OperationFailed);
				this.StatusMessage = UIString.OperationFailed;
			}
		}

		[RelayCommand(CanExecute = nameof(CanCopyAsPath))]
		private async Task CopyAsPath() => 
			await this.RunGuardedAsync(async () => {
				// On a virtual path the raw paths are copied; elsewhere each path goes through
				// DisplayPath first.
				await _clipboardService.CopyTextAsync(
					this.GetSelectedPaths().Select(p => this.IsOnVirtualPath ? p : this.DisplayPath(p)).ToArray()
				);
				this.StatusMessage = UIString.CopiedToClipboard;
			});

		[RelayCommand(CanExecute = nameof(CanChangeSelection))]
		private async Task Compress() => 
			await this.RunGuardedAsync(async () => {
				String archive;
				IReadOnlyList<String> paths;

				paths = this.GetSelectedPaths();
				archive = await _archiveService.CompressAsync(this.CurrentPath, paths);
				this.StatusMessage = UIString.Compressed.FormatWith(Path.GetFileName(archive));
				this.EnqueueRefresh(this.CurrentPath);
			});

		// CanExecute can only take the parameterless form.

		// Extraction works on a file - selected, or the one carrying the menu...
		[RelayCommand]
		private async Task Extract(FileItemViewModel item) {
			// Null items and files with no archive format return silently, with no status message.
			if (item is null ||
			    _archiveService.GetFormat(item.FullPath) == ArchiveFormat.None) {
				return;
			}

			await this.RunGuardedAsync(async () => {
				String destination;
				IReadOnlyList<String> created;

				destination = await _archiveService.ExtractAsync(item.FullPath, this.CurrentPath);
				this.StatusMessage = UIString.ExtractedTo.FormatWith(destination);

				// The destination only reveals itself when the archive is multi-root
				// or empty ...
				created = (Directory.Exists(destination) || File.Exists(destination)) ? 
					new[] { destination } : 
					Directory.GetFileSystemEntries(this.CurrentPath);
				this.EnqueueRefresh(this.CurrentPath, created);
			});
		}

		[RelayCommand(CanExecute = nameof(CanChangeSelection))]
		private async Task Delete() => 
			await this.RunGuardedAsync(async () => {
				IReadOnlyList<String> paths;

				paths = this.GetSelectedPaths();
				await _deleteService.DeleteAsync(paths);
				// A virtual listing is rebuilt because its items live elsewhere. In that case no
				// Deleted count is shown.
				if (this.IsOnVirtualPath) {
					this.Refresh();   // the items left their own folder
				} else {
					this.StatusMessage = UIString.Deleted.FormatWith(paths.Count);
				}
			});

		/// <summary>
		/// Opens the shell's Properties dialog for the selection - one item's,
		/// or the shared properties of the selected items.
		/// </summary>
		[RelayCommand]
		private async Task ShowProperties() => 
			await this.RunGuardedAsync(async () => {
				IReadOnlyList<String> paths;

				paths = this.GetSelectedPaths();
				_propertiesService.Show(paths);
				// Exactly one path shows its file name. Any other count, including zero, uses the
				// multiple-item text with that count.
				this.StatusMessage = paths.Count == 1 ? 
					UIString.PropertiesShown.FormatWith(Path.GetFileName(paths[0])) : 
					UIString.PropertiesShownMultiple.FormatWith(paths.Count);
			});

		/// <summary>
		/// Opens Terminal at the current folder.
		/// </summary>
		/// <exception cref="StringsException">
		/// The OS has no terminal this can name, or launching it failed.
		/// </exception>
		[RelayCommand]
		private void OpenInTerminal() => 
			this.OpenInTerminalAt(this.CurrentPath);

		/// <summary>
		/// Opens Terminal at the context folder - the one the menu was
		/// opened on...
		/// </summary>
		/// <exception cref="StringsException">
		/// No context folder, the OS has no terminal this can name, or launching
		/// it failed.
		/// </exception>
		[RelayCommand]
		private void OpenContextFolderInTerminal() => 
			this.OpenInTerminalAt(this.ContextFolderPath ?? 
				throw new StringsException(UIString.NoContextFolder));

		/// <summary>
		/// Shows the update offer in a flyout.
		/// </summary>
		[RelayCommand]
		private void ShowUpdate() {
			this.Flyout = FlyoutPanel.Update;
		}

		/// <summary>
		/// Opens the current folder in a new window.
		/// </summary>
		[RelayCommand]
		private void NewWindow() => 
			this.OpenFolderInNewWindow(this.OpensAtHome ? 
				FileSystemService.HomePath : 
				this.CurrentPath
			);

		/// <summary>
		/// Opens the given folder in a new window - the tree's context menu and
		/// the title bar's path indicator...
		/// </summary>
		[RelayCommand]
		private void OpenFolderInNewWindow(String path) {
			// A null or empty path raises no event.
			if (!String.IsNullOrEmpty(path)) {
				this.NewWindowRequested?.Invoke(this, new NewWindowRequested(path));
			}
		}

		/// <summary>
		/// Opens a root location (Computer, the drives, FTP) or a predefined
		/// folder (Home, Desktop, ...) - a header, the summary's head, or a
		/// sidebar special folder...
		/// </summary>
		[RelayCommand]
		private void GoToSpecialFolder(RootLocationKind kind) {
			String path;

			// A summary title folder keeps its place - Personal MyDocuments is
			// literally C:\Users\<you>\Documents - head selections still drill.
			path = _specialFolders.ResolveHeadPath(kind);
			// A Library head already open is not navigated to again; its root node is selected
			// instead. An empty resolved path also falls to that node.
			if (!String.IsNullOrEmpty(path) &&
			    (kind != RootLocationKind.Library || this.CurrentPath != path)) {
				this.NavigateTo(path);
			} else {
				// Assigning SelectedFolder here is not a sync, so a found node navigates through
				// OnSelectedFolderChanged. If no node matches, null is assigned and nothing
				// happens.
				this.SelectedFolder = this.Root.Children.FirstOrDefault(f => 
					!f.IsPlaceholder && f.IsRoot && f.LocationKind == kind);
			}
		}

		/// <summary>
		/// Like the listing's own Open - except folders of a package/bundle
		/// open as folders...
		/// </summary>
		[RelayCommand]
		private void OpenInNewWindow() {
			FileItemViewModel? item;

			item = this.SelectedItem;
			if (item is null) {
				return;
			}

			// Directories and wrapped packages get a new window; files fall through to OpenItem.
			if (item.IsDirectory ||
			    _packages.IsWrapped(item.FullPath)) {
				this.OpenFolderInNewWindow(item.FullPath);
			} else {
				this.OpenItem(item);   // everything else keeps OpenItem's own menu
			}
		}

		/// <summary>
		/// Reveals the selected package's parts - inside, third column...
		/// </summary>
		[RelayCommand]
		private void ShowPackageContents() {
			if (this.SelectedItem is FileItemViewModel item &&
			    _packages.IsWrapped(item.FullPath)) {
				this.NavigateIntoPackage(item.FullPath, PackageAvailableInnervation.Navigate);
			}
		}

		// --- Context-folder operations (the header kebab's menu) -------------

		// Eject keys on the folder itself, so a favorite's menu acts on the
		// mount - never on a same-named reappearance...
		/// <summary>
		/// Ejects the volume behind the row the menu opened on - by the node
		/// itself, so a favorite's menu never acts on a same-named
		/// reappearance...
		/// </summary>
		/// <param name="folder">
		/// The row the menu was opened on - null falls back to the context
		/// folder.
		/// </param>
		[RelayCommand]
		private async Task Eject(FolderNodeViewModel? folder) {
			String? root;
			String path;

			// A tree suggestion's node carries the mount itself - otherwise the
			// context folder below it, which the right-clicked folder typically
			// is...
			root = folder?.MountPath;
			// Fallback order: the node's mount, then the node's own path, then the context folder
			// if it is on disk. With none of these it throws, outside the guard.
			if (root is null) {
				path = folder?.FullPath ?? 
					(this.IsContextFolderOnDisk ? this.ContextFolderPath : null) ?? 
					throw new InvalidOperationException();
				root = this.FindContainingRoot(path)?.FullPath;
				// A path under no known root ejects nothing and shows no status.
				if (root is null) {
					return;
				}
			}

			await this.RunGuardedAsync(async () => {
				await _fileSystem.EjectAsync(root);
				this.StatusMessage = UIString.Ejected.FormatWith(
					FileSystemService.RootDisplayName(new DriveInfo(root))
				);
				// The special folders are refreshed so the ejected volume's entries are re-read.
				this.RefreshSpecialFolders();
			});
		}

		[RelayCommand]
		private void OpenContextFolder() {
			// Context folders that are not on disk are ignored.
			if (this.IsContextFolderOnDisk &&
			    this.ContextFolderPath is String path) {
				this.NavigateTo(path);
			}
		}

		[RelayCommand]
		private void OpenContextFolderInNewWindow() =>
			this.OpenFolderInNewWindow(this.ContextFolderPath ?? 
				throw new StringsException(UIString.NoContextFolder)
			);

		[RelayCommand(CanExecute = nameof(IsContextFolderOnDisk))]
		private async Task CopyContextFolder() => 
			await this.RunGuardedAsync(async () => {
				await _clipboardService.CopyAsync(new[] { this.ContextFolderPath ?? 
					throw new StringsException(UIString.NoContextFolder) });
				this.StatusMessage = UIString.CopiedToClipboard;
			});

		[RelayCommand(CanExecute = nameof(CanPasteIntoContextFolder))]
		private async Task PasteIntoContextFolder() {
			try {
				String folder;
				IReadOnlyList<String> paths;
				ClipboardKind kind;
				IReadOnlyList<ClipboardItemInfo> items;
				ClipboardItemInfo[] placed;

				// Thrown inside the try, so a missing context folder ends up as OperationFailed.
				folder = this.ContextFolderPath ?? 
					throw new StringsException(UIString.NoContextFolder);
				(kind, paths, items) = await _clipboardService.GetAsync();
				if (kind == ClipboardKind.Empty &&
				    items.Count == 0) {
					return;
				}

				// Native paths CAN come back empty (pasteboard types every reader skips) -
				// a file payload with nothing readable behind it would otherwise "place" zero items with no status shown.
				if (paths.Count == 0 &&
				    items.Count == 0 &&
				    kind != ClipboardKind.Content) {
					this.StatusMessage = UIString.ClipboardFilesNotReadable;
					return;
				}

				placed = await _artifactService.PlaceAsync(items, folder, kind switch {
					ClipboardKind.FileCut => ClipboardPlacement.Move,
					ClipboardKind.Content => ClipboardPlacement.Save,
					ClipboardKind.FullSystemClipboard => ClipboardPlacement.Save,
					_ => ClipboardPlacement.Copy,
				});
				if (placed.Length == 0) {
					this.StatusMessage = UIString.ClipboardNothingToSave;
					return;
				}

				this.StatusMessage = kind switch {
					ClipboardKind.FileCut => UIString.Pasted.FormatWith(placed.Length),
					_ => UIString.SavedItems.FormatWith(placed.Length),
				};

				// The placed items show only once the folder's listing refreshes:
				// the open tab when it IS this folder, else an on-disk folder's path.
				if (this.CurrentPath == folder) {
					this.EnqueueRefresh(folder, placed.Select(i => i.Artifact!.FullPath));
				} else if (Directory.Exists(folder)) {
					_refreshQueue.Enqueue(folder);
				}
			} catch (Exception exc) {
				_logger.Error(exc, UIString.OperationFailed);
				this.StatusMessage = UIString.OperationFailed;
			}
		}

		// The header kebab's Properties rows.
		[RelayCommand]
		private async Task ShowContextFolderProperties() {
			String? folder;

			// Read before the guard runs, so the folder is the one current when the command
			// started.
			folder = this.ContextFolderPath;
			await this.RunGuardedAsync(async () => {
				IReadOnlyList<String> paths;

				// The headers' span folders carry dead paths - they show no Properties row (ContextFolderPath resolves on disk only).
				if (folder is null) {
					this.StatusMessage = UIString.NoContextFolder;
					return;
				}

				paths = new[] { folder };
				_propertiesService.Show(paths);
				this.StatusMessage = UIString.PropertiesShown.FormatWith(Path.GetFileName(paths[0]));
			});
		}

		[RelayCommand]
		private void ShowFullDiskAccess() {
			this.Flyout = FlyoutPanel.FullDiskAccess;
		}

		/// <summary>
		/// About - the header-area circle's own flyout...
		/// </summary>
		[RelayCommand]
		private void ShowAbout() {
			this.Flyout = FlyoutPanel.About;
		}

		/// <summary>
		/// Settings - the same Flyout surface the other panels open in.
		/// </summary>
		[RelayCommand(CanExecute = nameof(CanAskAi))]
		private void ShowSettings() {
			this.Flyout = FlyoutPanel.Settings;
		}

		[RelayCommand]
		private void SendFeedback() {
			_feedbackService.SendFeedback();
		}

		[RelayCommand]
		private void ReportProblem() {
			_feedbackService.ReportProblem();
		}

		[RelayCommand]
		private void EmailFeedback() {
			_feedbackService.SendEmail(UIString.AppFeedbackLabel, UIString.FeedbackThanks);
			this.Flyout = FlyoutPanel.None;
		}

		/// <summary>
		/// Expands and focuses the pane; collapses it when it already leads.
		/// </summary>
		[RelayCommand(CanExecute = nameof(CanAskAi))]
		private void ToggleAskPane() {
			// It closes only when the pane is shown and already focused. A shown but unfocused
			// pane is refocused instead.
			if (this.ShowAskPane &&
			    this.Ask?.IsFocused is true) {
				this.ShowAskPane = false;
				return;
			}

			this.ShowAskPane = true;
			this.Ask?.FocusInput();
		}

		/// <summary>
		/// The Ask affordance's menu: open the pane already discussing this
		/// folder - the titlebar one's own way of saying what "this" means...
		/// </summary>
		[RelayCommand(CanExecute = nameof(CanAskAi))]
		private void AskAboutThisFolder() {
			// With no Ask VM the change handler resets ShowAskPane at once, and the
			// null-conditional skips the attach.
			this.ShowAskPane = true;
			this.Ask?.AttachHeadContext();
		}

		/// <summary>
		/// The recents flyout's "ask about" rows - about the SELECTED folder...
		/// </summary>
		[RelayCommand]
		private void AskAboutSelectedFolder() {
			if (this.SelectedFolder is not null) {
				this.AskAboutFolder(this.SelectedFolder);
			}
		}

		/// <summary>
		/// The header circle's "ask about this folder" rows - about the open
		/// flyout's own folder...
		/// </summary>
		[RelayCommand]
		private void AskAboutContextFolder() {
			FolderNodeViewModel? context;

			context = this.ContextFolder;
			if (context is not null) {
				this.AskAboutFolder(context);
			}
		}

		/// <summary>
		/// Builds and shows the adoption sheet for the current folder.
		/// </summary>
		[RelayCommand]
		private async Task ReviewWhatWillBeSentHereAsync() {
			IReadOnlyList<AdoptionClaim> claims;

			// Nothing opens unless Ask exists and its DataHandling is an AIDataHandling.
			if (this.Ask?.DataHandling is not AIDataHandling handling) {
				return;
			}

			// Only the folder's own items are claimed, with no cancellation.
			claims = await _adoptionCoordinator.ClaimsAsync(
				this.CurrentPath, includeSubfolders: false, CancellationToken.None
			);
			this.Adoption = new AdoptionSheetViewModel(
				claims, _composer.Preview(claims, handling), UIString.WhereToSend, _localization
			);
		}

		[RelayCommand]
		private void SetTheme(AppTheme value) {
			// The Theme setter applies and saves the theme through OnThemeChanged. The tab then
			// keeps its own copy of the choice.
			this.Theme = value;
			if (this.CurrentTab is not null) {
				this.CurrentTab.Theme = value;   // persists the window's own pick
			}
		}

		[RelayCommand]
		private void Navigate(String? path) => 
			this.NavigateTo(String.IsNullOrWhiteSpace(path) ? 
				FileSystemService.HomePath : 
				UserPath.NormalizeTypedPath(path)
			);

		[RelayCommand(CanExecute = nameof(CanGoBack))]
		private void GoBack() {
			String path;

			// The direction marks this as a history move. The entry is passed on as it stands,
			// without normalizing again.
			if (this.History.GoBack() is String previous) {
				path = previous;
				this.BrowseTo(path, goKind: HistoryDirection.Back, normalize: false);
			}
		}

		[RelayCommand(CanExecute = nameof(CanGoForward))]
		private void GoForward() {
			String path;

			if (this.History.GoForward() is String next) {
				path = next;
				this.BrowseTo(path, goKind: HistoryDirection.Forward, normalize: false);
			}
		}

		[RelayCommand(CanExecute = nameof(CanGoUp))]
		private void GoUp() => 
			this.NavigateTo(this.ParentOf(this.CurrentPath));

		[RelayCommand]
		private  Task Refresh() => 
			this.RunGuardedAsync(this.RefreshCoreAsync);

		// Rename and New Folder create in the CURRENT folder - never the
		// context folder, which the menu's Create rows re-aim by navigating first.

		[RelayCommand]
		private void OpenItem(FileItemViewModel item) {
			if (item is null) {
				return;
			}

			// Selection is set first, for folders and files alike.
			this.SelectedItem = item;
			if (item.IsDirectory ||
			    _packages.IsWrapped(item.FullPath)) {
				this.NavigateTo(item.FullPath);   // a package opens as a folder
				return;
			}

			// Anything thrown here is reported through the guard.
			_ = this.RunGuardedAsync(async () => {
				_opener.Open(item.FullPath);
				this.AddToRecent(item.FullPath);
				this.OpenNoticeRequested?.Invoke(this, EventArgs.Empty);
			});
		}

		[RelayCommand]
		private void EditAddress() => 
			// Deferred a tick - FocusManager.Focus drops while the
			// TextBox is mid-reparent out of the button's popup.
			new ThreadTimer(() => {
				this.IsEditingAddress = true;
			}, 0L);

		[RelayCommand]
		private async Task CommitAddress() {
			// Commit before unmounting the field - its LostFocus re-enters here and
			// short-circuits (IsEditingAddress already cleared), never the other way round.
			this.IsEditingAddress = false;
			// A folder whose extension defines its own address scope receives the typed text
			// instead of normal navigation.
			if (_extensions.DefinesAddressScope(this.CurrentPath)) {
				await _extensions.SubmitAddressAsync(this, this.AddressText);
			} else {
				this.CommitTypedAddress(this.AddressText);
			}
		}

		[RelayCommand]
		private void CancelAddressEdit() => 
			this.IsEditingAddress = false;

		[RelayCommand]
		private void ToggleQuickLook() => 
			this.Preview.IsOpen = !this.Preview.IsOpen;

		[RelayCommand]
		private void BeginRename(FileItemViewModel? item) {
			if (item is null) {
				return;
			}

			item.IsRenaming = true;   // opens the inline editor on the listing row...
			// The editor opens before selection moves, so the row being renamed is also the
			// selected one.
			this.SelectedItem = item;
		}

		[RelayCommand(CanExecute = nameof(CanCreateHere))]
		async Task NewFolder() => 
			await this.CreateArtifactAsync(UIString.FolderKind);
	}
}
