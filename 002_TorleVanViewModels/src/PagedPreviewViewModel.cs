using TorleVan.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorleVan.ViewModels;

/// <summary>
/// Browses a document whose pages are rendered one at a time. Only the page that's showing is
/// ever rendered, or held as an image, because a document can run into the hundreds of pages.
/// </summary>
public partial class PagedPreviewViewModel : ViewModelBase
{
	/// <summary>
	/// How wide each page is rendered.
	/// </summary>
	public const int RenderWidth = 1400;

	private readonly IPagedDocument _document;

	/// <summary>
	/// Replaced on every page request so only the latest render can set the image.
	/// </summary>
	private CancellationTokenSource? _renderCancellation;

	/// <summary>How many pages the document is made up of.</summary>
	public int PageCount => _document.PageCount;

	/// <summary>Whether there's anything to page back and forth between.</summary>
	public bool HasSeveralPages => PageCount > 1;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(PreviousPageCommand), nameof(NextPageCommand))]
	[NotifyPropertyChangedFor(nameof(PageText))]
	public partial int PageIndex { get; private set; }

	/// <summary>
	/// The page being shown, as image bytes.
	/// </summary>
	[ObservableProperty]
	public partial byte[]? PageImage { get; private set; }

	/// <summary>Set when a page couldn't be shown; the rest of the document still can be.</summary>
	[ObservableProperty]
	public partial string? Error { get; private set; }

	/// <summary>"Page 12 of 300".</summary>
	public string PageText => $"Page {PageIndex + 1} of {PageCount}";

	public PagedPreviewViewModel(IPagedDocument document)
	{
		_document = document;
	}

	[RelayCommand(CanExecute = nameof(CanGoToPrevious), AllowConcurrentExecutions = true)]
	private Task PreviousPage() => ShowPageAsync(PageIndex - 1);

	/// <summary>
	/// Both checks are re-evaluated whenever PageIndex changes, so the buttons follow the page
	/// shown.
	/// </summary>
	private bool CanGoToPrevious() => PageIndex > 0;

	[RelayCommand(CanExecute = nameof(CanGoToNext), AllowConcurrentExecutions = true)]
	private Task NextPage() => ShowPageAsync(PageIndex + 1);

	private bool CanGoToNext() => PageIndex < PageCount - 1;

	/// <summary>
	/// Renders the page at <paramref name="pageIndex"/>, and lets go of whatever page was being
	/// shown before it — nothing else is kept.
	/// </summary>
	public async Task ShowPageAsync(int pageIndex)
	{
		// Cancels the render still in progress so a fast run of page turns only keeps the last
		// one.
		_renderCancellation?.Cancel();
		CancellationTokenSource cancellation = _renderCancellation = new CancellationTokenSource();

		// Out-of-range requests land on the first or last page, e.g. 5 on a 3-page document shows
		// page index 2. Set before rendering so the page number updates immediately.
		PageIndex = Math.Clamp(pageIndex, 0, PageCount - 1);
		Error = null;

		try
		{
			byte[] image = await _document.RenderPageAsync(PageIndex, RenderWidth, cancellation.Token);

			// A render that finished despite being cancelled is discarded so an older page can't
			// overwrite a newer one.
			if (!cancellation.IsCancellationRequested)
			{
				PageImage = image;
			}
		}
		catch (OperationCanceledException)
		{
			// Another page was asked for while this one was being drawn.
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			// A page that failed after a newer one was asked for leaves the newer page alone.
			if (cancellation.IsCancellationRequested)
			{
				return;
			}

			// The old page image is cleared so it isn't mistaken for the page that failed.
			PageImage = null;
			Error = "This page can't be shown. " + exception.Message;
		}
	}
}
