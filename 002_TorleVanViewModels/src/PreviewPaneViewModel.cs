using System.IO;
using System.Windows.Input;
using TorleVan.Core.Abstractions;
using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>
/// Backs the preview pane: it shows whatever is worth seeing about the item that's selected.
/// </summary>
public partial class PreviewPaneViewModel : ViewModelBase
{
	/// <summary>
	/// Extensions compare without regard to case, so ".TXT" and ".Md" are editable too.
	/// </summary>
	private static readonly HashSet<string> EditableExtensions = new(StringComparer.OrdinalIgnoreCase)
	{
		".txt",
		".md",
		".markdown"
	};

	private readonly IPreviewService _previews;

	/// <summary>
	/// Zero or less skips the wait entirely.
	/// </summary>
	private readonly TimeSpan _loadDelay;

	/// <summary>
	/// When null, editing is never offered and unsaved text is never written back.
	/// </summary>
	private readonly ITextFileService? _textFiles;

	/// <summary>
	/// Kept so reopening the pane or finishing a save can show the same selection again; also
	/// compared by reference to spot a newer request.
	/// </summary>
	private IReadOnlyList<FileItemViewModel> _selection = Array.Empty<FileItemViewModel>();

	private CancellationTokenSource? _loadCancellation;

	private TextDocument? _document;

	[ObservableProperty]
	public partial bool IsOpen { get; set; }

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(EditCommand))]
	[NotifyPropertyChangedFor(nameof(CanExtract), nameof(ShowsLargeIcon), nameof(CanEdit))]
	public partial FileItemViewModel? Item { get; private set; }

	/// <summary>Extracts the archive being previewed.</summary>
	public ICommand? ExtractCommand { get; set; }

	/// <summary>Whether the item showing is an archive that can be extracted.</summary>
	public bool CanExtract => ExtractCommand is not null && Item is
	{
		IsZip: true
	};

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(EditCommand))]
	[NotifyPropertyChangedFor(nameof(ShowsLargeIcon), nameof(CanEdit))]
	public partial object? Content { get; private set; }

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(EditCommand))]
	[NotifyPropertyChangedFor(nameof(ShowsLargeIcon), nameof(CanEdit))]
	public partial bool IsLoading { get; private set; }

	/// <summary>
	/// Directories, items with no preview and items whose load came back empty show the big icon
	/// instead.
	/// </summary>
	public bool ShowsLargeIcon => Item is not null && !IsLoading && Content is null or NoPreview;

	[ObservableProperty]
	public partial string? Message { get; private set; }

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(EditCommand), nameof(SaveCommand), nameof(CancelEditCommand))]
	[NotifyPropertyChangedFor(nameof(CanEdit))]
	public partial bool IsEditing { get; private set; }

	/// <summary>The text being edited.</summary>
	[ObservableProperty]
	public partial string? EditText { get; set; } = "";

	[ObservableProperty]
	public partial string? EditError { get; private set; }

	/// <summary>Whether the item showing can be edited.</summary>
	public bool CanEdit
		=> _textFiles is not null
			&& !IsEditing
			&& !IsLoading
			&& Item is
			{
				IsDirectory: false
			} item
			&& EditableExtensions.Contains(Path.GetExtension(item.Name))
			&& Content is TextPreview or MarkdownPreview;

	/// <summary>Whether the file being edited has changes that haven't been saved.</summary>
	public bool HasUnsavedChanges
		=> IsEditing && _document is not null && EditText != _document.Text;

	/// <summary>Raised after editing is saved, with the path of the saved file.</summary>
	public event EventHandler<string>? Saved;

	/// <summary>Raised when saving failed, with the reason why.</summary>
	public event EventHandler<string>? SaveFailed;

	public PreviewPaneViewModel(IPreviewService previews, TimeSpan loadDelay, ITextFileService? textFiles = null)
	{
		_previews = previews;
		_loadDelay = loadDelay;
		_textFiles = textFiles;
	}

	/// <summary>
	/// Defaults to a 150 ms pause before loading, long enough to skip items passed over with held
	/// arrow keys.
	/// </summary>
	public PreviewPaneViewModel(IPreviewService previews, ITextFileService? textFiles = null)
		: this(previews, TimeSpan.FromMilliseconds(150), textFiles)
	{
	}

	[RelayCommand(CanExecute = nameof(CanEdit))]
	private async Task Edit()
	{
		FileItemViewModel? item = Item;
		ITextFileService? textFiles = _textFiles;
		if (item is null || textFiles is null)
		{
			return;
		}

		try
		{
			TextDocument document = await textFiles.LoadAsync(item.FullPath);

			// The selection may have changed while the file was being read.
			if (Item != item)
			{
				return;
			}

			if (document == TextDocument.NonText)
			{
				EditError = "This file can't be edited as text.";
				return;
			}

			// Set only after the read, so a failed load leaves the pane out of editing with the
			// error shown.
			_document = document;
			EditText = document.Text;
			EditError = null;
			IsEditing = true;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			EditError = exception.Message;
		}
	}

	[RelayCommand(CanExecute = nameof(IsEditing))]
	private async Task Save()
	{
		TextDocument? document = _document;
		ITextFileService? textFiles = _textFiles;
		if (document is null || textFiles is null)
		{
			return;
		}

		// Unchanged text isn't written, so the file's timestamp stays as it was.
		if (EditText != document.Text)
		{
			try
			{
				await textFiles.SaveAsync(document, EditText);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				EditError = exception.Message;
				// Editing stays on with the text intact so the user can retry or cancel.
				return;
			}

			StopEditing();
			Saved?.Invoke(this, document.Path);
		}
		else
		{
			StopEditing();
		}

		// Reloads the preview so it reflects the saved text instead of the stale content.
		await ShowAsync(_selection);
	}

	[RelayCommand(CanExecute = nameof(IsEditing))]
	private async Task CancelEdit()
	{
		StopEditing();
		EditError = null;

		// Reloads the preview so it shows the file as it is now, which may have changed on disk.
		await ShowAsync(_selection);
	}

	/// <summary>
	/// Ends editing, saving unsaved changes first. Returns false when saving failed and
	/// editing goes on.
	/// </summary>
	public async Task<bool> TryFinishEditingAsync()
	{
		if (!HasUnsavedChanges)
		{
			StopEditing();
			return true;
		}

		// Goes through the command so its CanExecute state and running flag stay consistent with a
		// button press.
		await SaveCommand.ExecuteAsync(null);

		// Save returns with editing still on only when writing failed.
		return !IsEditing;
	}

	/// <summary>
	/// Ends editing, dropping the text. Unsaved changes are saved afterwards, and a failure
	/// to save them is reported through <see cref="SaveFailed"/>.
	/// </summary>
	private async Task LeaveEditingAsync()
	{
		if (!IsEditing)
		{
			return;
		}

		// IsEditing is only set after _document is, so both are present here.
		TextDocument document = _document!;
		string text = EditText!;
		// Editing stops before the save is awaited, so a new selection can show straight away and
		// a second call can't save the same text twice.
		StopEditing();

		// Saving with no service is skipped silently; the text is dropped.
		if (text == document.Text || _textFiles is null)
		{
			return;
		}

		try
		{
			await _textFiles.SaveAsync(document, text);
			Saved?.Invoke(this, document.Path);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			SaveFailed?.Invoke(this, exception.Message);
		}
	}

	private void StopEditing()
	{
		IsEditing = false;
		_document = null;
		EditText = "";
	}

	[RelayCommand]
	private void Toggle() => IsOpen = !IsOpen;

	/// <summary>
	/// Tries to turn a page of whatever's being previewed.
	/// </summary>
	/// <param name="direction">Negative to go back a page, otherwise forward a page.</param>
	/// <returns>
	/// true when what's being previewed is a multi-page document, whether or not there was a
	/// page left to turn to; false otherwise.
	/// </returns>
	public bool TryTurnPage(int direction)
	{
		if (Content is not PagedPreviewViewModel pager || !pager.HasSeveralPages)
		{
			return false;
		}

		IAsyncRelayCommand command = direction < 0 ? pager.PreviousPageCommand : pager.NextPageCommand;

		if (command.CanExecute(null))
		{
			command.Execute(null);
		}

		return true;
	}

	/// <summary>
	/// Shows the preview for <paramref name="selection"/>.
	/// </summary>
	public async Task ShowAsync(IReadOnlyList<FileItemViewModel> selection)
	{
		// A refresh that got the selection being edited back rather than moved on
		// isn't a reason to drop the text being edited.
		if (IsEditing
			&& selection is
			{
				Count: 1
			} kept
			&& string.Equals(kept[0].FullPath, _document?.Path, StringComparison.Ordinal))
		{
			// Item is refreshed because the refresh may hand back a new view-model for the same
			// path.
			_selection = selection;
			Item = kept[0];

			return;
		}

		// Set before awaiting the save so a later call can tell, by reference, that it has been
		// superseded.
		_selection = selection;
		EditError = null;

		await LeaveEditingAsync();

		// A newer request came in while the edit was being saved.
		if (!ReferenceEquals(_selection, selection))
		{
			return;
		}

		// Cancelled even when the pane is closed, so a load started earlier can't fill in content
		// afterwards.
		_loadCancellation?.Cancel();

		if (!IsOpen)
		{
			return;
		}

		CancellationTokenSource cancellation = _loadCancellation = new CancellationTokenSource();

		Content = null;
		// A multi-selection has no single item, so the large icon and edit option go away.
		Item = selection.Count == 1 ? selection[0] : null;
		IsLoading = false;

		switch (selection)
		{
			case []:
				Message = "Select a file to preview.";
				return;

			// A folder shows its large icon with no message and no load.
			case [{ IsFolder: true }]:
				Message = null;
				return;

			// For example, 1234 items reads "1,234 items selected".
			case { Count: > 1 }:
				Message = $"{selection.Count:N0} items selected";
				return;
		}

		Message = null;
		IsLoading = true;

		try
		{
			// Wait a moment in case the arrow keys are being held down.
			if (_loadDelay > TimeSpan.Zero)
			{
				await Task.Delay(_loadDelay, cancellation.Token);
			}

			PreviewContent content = await _previews.LoadAsync(selection[0].FullPath, cancellation.Token);

			// A provider may return rather than throw when cancelled; a stale result must not
			// replace newer content.
			if (cancellation.IsCancellationRequested)
			{
				return;
			}

			// A document is kept rather than rendered once up front — a PDF or a TIFF can
			// have hundreds of pages, and only the one that's showing is worth holding onto.
			if (content is PagedPreview paged)
			{
				PagedPreviewViewModel pager = new PagedPreviewViewModel(paged.Document);
				Content = pager;

				// Not awaited: a slow page doesn't hold up the preview from appearing.
				_ = pager.ShowPageAsync(0);
			}
			else
			{
				Content = content;
			}
		}
		catch (OperationCanceledException)
		{
			return;
		}
		finally
		{
			// A cancelled load leaves IsLoading to the newer request that replaced it, which may
			// already have set it.
			if (!cancellation.IsCancellationRequested)
			{
				IsLoading = false;
			}
		}
	}

	private void Reset()
	{
		_loadCancellation?.Cancel();

		Content = null;
		Item = null;
		Message = null;
		IsLoading = false;
	}

	partial void OnIsOpenChanged(bool value)
	{
		if (value)
		{
			_ = ShowAsync(_selection);
		}
		else
		{
			// Started before Reset so edits are saved rather than lost when the pane closes; not
			// awaited, so failures arrive through SaveFailed.
			_ = LeaveEditingAsync();
			Reset();
		}
	}
}
