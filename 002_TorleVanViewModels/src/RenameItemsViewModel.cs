using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

#pragma warning disable CA1812
namespace TorleVan.ViewModels;

/// <summary>
/// Supplies the items before a renaming operation and computes names after it.
/// </summary>
/// <remarks>
/// Preview and validation use the same projection, so what is
/// shown is precisely what will be accepted.
/// </remarks>
public sealed partial class RenameItemsViewModel : ObservableObject
{
	/// <summary>The maximum number of rows shown in the preview.</summary>
	public const int PreviewLimit = 200;

	/// <summary>Checks whether a path is already occupied.</summary>
	readonly Func<string, bool> _isTaken;

	/// <summary>Instantiates a new <see cref="RenameItemsViewModel"/>.</summary>
	/// <param name="items">The items to rename.</param>
	/// <param name="isTaken">Checks whether a path is already occupied.</param>
	public RenameItemsViewModel(IReadOnlyList<RenameSource> items, Func<string, bool> isTaken)
	{
		Items = items;
		_isTaken = isTaken;
		// Runs once so the preview, Problem and CanRename are set before any property changes.
		Update();
	}

	/// <summary>The immutable rename input.</summary>
	public IReadOnlyList<RenameSource> Items { get; }

	/// <summary>Gets the dialog title.</summary>
	public string Title => $"Rename {Items.Count} Items";

	/// <summary>Gets or sets the rename mode.</summary>
	[ObservableProperty]
	public partial int ModeIndex { get; set; }

	/// <summary>Gets a value indicating whether “Replace text” is selected.</summary>
	public bool IsReplace => ModeIndex == 0;

	/// <summary>Gets a value indicating whether “Add text” is selected.</summary>
	public bool IsAdd => ModeIndex == 1;

	/// <summary>Gets a value indicating whether “Format” is selected.</summary>
	public bool IsFormat => ModeIndex == 2;

	/// <summary>Gets or sets the text to find.</summary>
	[ObservableProperty]
	public partial string Find { get; set; } = string.Empty;

	/// <summary>Gets or sets the replacement text.</summary>
	[ObservableProperty]
	public partial string ReplaceWith { get; set; } = string.Empty;

	/// <summary>Gets or sets the text to add.</summary>
	[ObservableProperty]
	public partial string AddedText { get; set; } = string.Empty;

	/// <summary>Gets or sets the index in the add-location menu.</summary>
	[ObservableProperty]
	public partial int AddWhereIndex { get; set; }

	/// <summary>Gets or sets the index in the number-format menu.</summary>
	[ObservableProperty]
	public partial int FormatIndex { get; set; }

	/// <summary>Gets or sets the index in the numbering-location menu.</summary>
	[ObservableProperty]
	public partial int FormatWhereIndex { get; set; }

	/// <summary>Gets or sets the name usage in “Format”.</summary>
	[ObservableProperty]
	public partial string FormatName { get; set; } = string.Empty;

	/// <summary>Gets or sets the first number in “Format”.</summary>
	[ObservableProperty]
	public partial string StartAt { get; set; } = "1";

	/// <summary>Gets the prospective names, in source order.</summary>
	public IReadOnlyList<string> NewNames { get; private set; } = Array.Empty<string>();

	/// <summary>Gets the rows shown in the preview.</summary>
	public IReadOnlyList<RenamePreviewLine> Preview { get; private set; } = Array.Empty<RenamePreviewLine>();

	/// <summary>Gets the validation problem, or an empty string.</summary>
	public string Problem { get; private set; } = string.Empty;

	/// <summary>Gets the status text under the preview.</summary>
	public string MoreText =>
		Items.Count <= PreviewLimit
			? string.Empty
			: $"and {Items.Count - PreviewLimit} more";

	/// <summary>Gets a value indicating whether the preview permits Rename.</summary>
	public bool CanRename { get; private set; }

	/// <summary>Gets the accepted names, or <c>null</c>.</summary>
	public IReadOnlyList<string>? Result { get; private set; }

	/// <summary>Raised when the dialog should close.</summary>
	public event EventHandler? CloseRequested;

	/// <summary>Accepts the current preview.</summary>
	[RelayCommand(CanExecute = nameof(CanRename))]
	void Rename()
	{
		// NewNames holds names before trimming. Problem and Order trim again before use.
		Result = NewNames;
		CloseRequested?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Cancels the dialog.</summary>
	[RelayCommand]
	void Cancel()
	{
		Result = null;
		CloseRequested?.Invoke(this, EventArgs.Empty);
	}

	void Update()
	{
		IReadOnlyList<string> names;
		string? notice = null;
		switch (ModeIndex) {
			case 1:
				names = [.. Items.Select(i => RenameMany.AddText(i, AddedText, AddWhereIndex == 1))];
				break;
			case 2:
				// NumberStyles.None rejects signs, separators and inner spaces, so only plain
				// digits parse. The second check keeps start + index within int for every item.
				// For example, with 3 items the largest accepted start is int.MaxValue - 3.
				if (!int.TryParse(StartAt.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int start) ||
				    start > int.MaxValue - Items.Count) {
					notice = "Enter a whole number for Start numbers at, such as 1.";
					// After a parse error the preview still shows numbering from 1, but CanRename
					// is false because notice is set.
					start = 1;
				}
				names = [.. Items.Select((item, index) =>
					RenameMany.Format(
						item,
						FormatName.Trim(),
						start + index,
						FormatIndex == 1,
						FormatWhereIndex == 1))];
				break;
			default:
				names = [.. Items.Select(i => RenameMany.ReplaceText(i, Find, ReplaceWith))];
				break;
		}
		// A start-number notice takes precedence, so name validation runs only when the start
		// number parsed.
		notice ??= RenameMany.Problem(Items, names, _isTaken);

		NewNames = names;
		// The preview shows at most PreviewLimit rows, but NewNames, Problem and CanRename cover
		// all items. MoreText reports how many rows are hidden.
		Preview = [.. Items.Take(PreviewLimit).Select((item, index) =>
			new RenamePreviewLine(item.Name, names[index].Trim()))];
		Problem = notice ?? string.Empty;
		// Rename stays disabled when no trimmed name differs from its current name, so an
		// unchanged batch can't be accepted.
		CanRename = notice is null && Items.Where((item, index) => !string.Equals(item.Name, names[index].Trim(), StringComparison.Ordinal)).Any();
		OnPropertyChanged(nameof(NewNames));
		OnPropertyChanged(nameof(Preview));
		OnPropertyChanged(nameof(Problem));
		OnPropertyChanged(nameof(CanRename));
		// The command's CanExecute reads CanRename, so it must be refreshed after CanRename
		// changes.
		RenameCommand.NotifyCanExecuteChanged();
	}

	[System.Diagnostics.CodeAnalysis.SuppressMessage(
		"Style",
		"IDE0060:Remove unused parameter",
		Justification = "The partial declaration requires the generated changed-hook signature.")]
	partial void OnModeIndexChanged(int value)
	{
		OnPropertyChanged(nameof(IsReplace));
		OnPropertyChanged(nameof(IsAdd));
		OnPropertyChanged(nameof(IsFormat));
		Update();
	}

	[System.Diagnostics.CodeAnalysis.SuppressMessage(
		"Style",
		"IDE0060:Remove unused parameter",
		Justification = "The partial declaration requires the generated changed-hook signature.")]
	partial void OnFindChanged(string value) => Update();

	[System.Diagnostics.CodeAnalysis.SuppressMessage(
		"Style",
		"IDE0060:Remove unused parameter",
		Justification = "The partial declaration requires the generated changed-hook signature.")]
	partial void OnReplaceWithChanged(string value) => Update();

	[System.Diagnostics.CodeAnalysis.SuppressMessage(
		"Style",
		"IDE0060:Remove unused parameter",
		Justification = "The partial declaration requires the generated changed-hook signature.")]
	partial void OnAddedTextChanged(string value) => Update();

	[System.Diagnostics.CodeAnalysis.SuppressMessage(
		"Style",
		"IDE0060:Remove unused parameter",
		Justification = "The partial declaration requires the generated changed-hook signature.")]
	partial void OnAddWhereIndexChanged(int value) => Update();

	[System.Diagnostics.CodeAnalysis.SuppressMessage(
		"Style",
		"IDE0060:Remove unused parameter",
		Justification = "The partial declaration requires the generated changed-hook signature.")]
	partial void OnFormatIndexChanged(int value) => Update();

	[System.Diagnostics.CodeAnalysis.SuppressMessage(
		"Style",
		"IDE0060:Remove unused parameter",
		Justification = "The partial declaration requires the generated changed-hook signature.")]
	partial void OnFormatWhereIndexChanged(int value) => Update();

	[System.Diagnostics.CodeAnalysis.SuppressMessage(
		"Style",
		"IDE0060:Remove unused parameter",
		Justification = "The partial declaration requires the generated changed-hook signature.")]
	partial void OnFormatNameChanged(string value) => Update();

	[System.Diagnostics.CodeAnalysis.SuppressMessage(
		"Style",
		"IDE0060:Remove unused parameter",
		Justification = "The partial declaration requires the generated changed-hook signature.")]
	partial void OnStartAtChanged(string value) => Update();
}

/// <summary>Information about an item before renaming.</summary>
/// <param name="Path">The current full path.</param>
/// <param name="Name">The current leaf name.</param>
/// <param name="StemLength">
/// The length of the name before its final extension.
/// </param>
public sealed record RenameSource(string Path, string Name, int StemLength)
{
	/// <summary>Creates an immutable snapshot of <paramref name="item"/>.</summary>
	public static RenameSource For(FileItemViewModel item) =>
		new(item.FullPath, item.Name, item.NameStemLength);

	/// <summary>Gets the current stem for append and counter modes.</summary>
	public string Stem => Name[..StemLength];

	/// <summary>Gets the current extension for append and counter modes.</summary>
	public string Extension => Name[StemLength..];
}

/// <summary>One source-target pair from a transactional rename.</summary>
/// <param name="From">The current full path.</param>
/// <param name="To">The desired full path.</param>
public readonly record struct RenameHop(string From, string To);

/// <summary>Pure name and ordering logic for batch renaming.</summary>
public static class RenameMany
{
	/// <summary>The characters disallowed by the file system.</summary>
	static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars();

	/// <summary>
	/// Produces ordered names from a preview candidate edited by the user.
	/// </summary>
	/// <param name="typedName">The edited name for the first item.</param>
	/// <param name="edited">The first item before renaming.</param>
	/// <param name="items">All items, including <paramref name="edited"/>.</param>
	/// <param name="isTaken">
	/// Gets a value indicating whether an uncoordinated file already occupies a path.
	/// </param>
	public static IReadOnlyList<string> Numbered(
		string typedName,
		RenameSource edited,
		IReadOnlyList<RenameSource> items,
		Func<string, bool> isTaken)
	{
		typedName = typedName.Trim();
		// The extension is removed only when the typed name ends with it and something remains.
		// Example: "Report.TXT" on an item ending in ".txt" gives the stem "Report". The typed
		// name ".txt" by itself is kept whole.
		string stem = edited.Extension.Length > 0 &&
		              typedName.EndsWith(edited.Extension, StringComparison.OrdinalIgnoreCase) &&
		              typedName.Length > edited.Extension.Length
			? typedName[..^edited.Extension.Length]
			: typedName;
		HashSet<string> selected = items.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
		HashSet<string> produced = new(StringComparer.OrdinalIgnoreCase);
		List<string> names = new(items.Count);
		int number = 1;
		foreach (RenameSource item in items) {
			string name, path;
			// The counter is shared across all items and only increases, so a skipped number is
			// never reused. Example: with stem "Report", if "Report (1).txt" is taken by an
			// outside file, the first two items get "Report (2)" and "Report (3)".
			do {
				name = $"{stem} ({number++}){item.Extension}";
				path = Combine(item.Path, name);
			} while (produced.Contains(path) || (!selected.Contains(path) && isTaken(path)));
			produced.Add(path);
			names.Add(name);
		}
		return names;
	}

	/// <summary>Replaces every occurrence in one name.</summary>
	public static string ReplaceText(RenameSource item, string find, string replaceWith) =>
		find.Length == 0
			? item.Name
			: item.Name.Replace(find, replaceWith, StringComparison.Ordinal);

	/// <summary>Adds text before the leaf name or after its stem.</summary>
	public static string AddText(RenameSource item, string text, bool beforeName) =>
		beforeName
			? text + item.Name
			: item.Stem + text + item.Extension;

	/// <summary>Formats one item. A counter number is written with five digits, such as 00001.</summary>
	public static string Format(
		RenameSource item,
		string name,
		int number,
		bool counter,
		bool numberBeforeName)
	{
		// "D5" pads to at least five digits. Example: 7 gives 00007, while 123456 keeps all six
		// digits.
		string value = counter
			? number.ToString("D5", System.Globalization.CultureInfo.InvariantCulture)
			: number.ToString(System.Globalization.CultureInfo.InvariantCulture);
		// With no name the number alone is the stem. Example: "3.jpg", or "Trip 3.jpg" when the
		// number goes after the name.
		string stem = name.Length == 0
			? value
			: numberBeforeName ? value + " " + name : name + " " + value;
		return stem + item.Extension;
	}

	/// <summary>Validates syntax and source-exclusive collisions for all items.</summary>
	public static string? Problem(
		IReadOnlyList<RenameSource> items,
		IReadOnlyList<string> names,
		Func<string, bool> isTaken)
	{
		// Paths of the items themselves are exempt from the taken check because they are being
		// renamed away. Order sequences such overlaps so they don't overwrite each other.
		HashSet<string> sources = items.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
		HashSet<string> produced = new(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < items.Count; i++) {
			// Names are trimmed here, in Update, and in Order, so surrounding spaces never reach
			// the file system and a name of only spaces counts as empty.
			string trimmed = names[i].Trim();
			if (trimmed.Length == 0) {
				return "A name can't be empty.";
			}
			if (trimmed is "." or "..") {
				return "“" + trimmed + "” can't be used as a name.";
			}
			int invalid = trimmed.IndexOfAny(InvalidNameChars);
			if (invalid >= 0) {
				return $"A name can't contain “{trimmed[invalid]}”.";
			}
			string path = Combine(items[i].Path, trimmed);
			// Duplicates are found on full paths ignoring case, so "A.txt" and "a.txt" in one
			// folder collide, while the same name in different folders does not.
			if (!produced.Add(path)) {
				return "More than one item would be named “" + trimmed + "”. Add a number or different text.";
			}
			if (!sources.Contains(path) && isTaken(path)) {
				return "“" + trimmed + "” is already taken. Choose a different name.";
			}
		}
		return null;
	}

	/// <summary>
	/// Orders pair-disjoint hops so no source is overwritten before it is consumed.
	/// </summary>
	/// <param name="temporaryName">
	/// Creates a temporary leaf name used to break a cycle.
	/// </param>
	public static IReadOnlyList<RenameHop> Order(
		IReadOnlyList<RenameSource> items,
		IReadOnlyList<string> names,
		Func<string>? temporaryName = null)
	{
		// The default name starts with a dot and ends in ".renaming" so IsTemporary recognises it
		// later.
		temporaryName ??= () => $".{Guid.NewGuid():N}.renaming";
		List<RenameHop> pending = [];
		for (int i = 0; i < items.Count; i++) {
			string target = Combine(items[i].Path, names[i].Trim());
			// Hops whose target equals the source ordinally are dropped. A case-only change such
			// as a.txt→A.txt stays as a hop. Its target matches its own source ignoring case, but
			// the other != hop check keeps it from blocking itself.
			if (!string.Equals(target, items[i].Path, StringComparison.Ordinal)) {
				pending.Add(new(items[i].Path, target));
			}
		}

		// Each pass emits one hop whose target is no other pending hop's source, so a rename never
		// lands on a file that still has to move. Example: a→b, b→c gives b→c first, then a→b.
		List<RenameHop> ordered = new(pending.Count);
		while (pending.Count > 0) {
			// Comparison ignores case, matching the sets in Problem, so a target differing from a
			// pending source only in case still waits for that source to move.
			int safe = pending.FindIndex(hop =>
				!pending.Any(other => other != hop &&
					string.Equals(other.From, hop.To, StringComparison.OrdinalIgnoreCase)));
			if (safe >= 0) {
				ordered.Add(pending[safe]);
				pending.RemoveAt(safe);
				continue;
			}

			// A cycle can leave no safe hop. Move its first source aside so
			// the remaining hops of the cycle become safe.
			RenameHop first = pending[0];
			string temporary = Combine(first.From, temporaryName());
			ordered.Add(new(first.From, temporary));
			pending[0] = first with { From = temporary };
		}
		return ordered;
	}

	/// <summary>Gets a value indicating whether a file is a hidden temporary.</summary>
	public static bool IsTemporary(string path)
	{
		string name = Path.GetFileName(path);
		return name.StartsWith('.') && name.EndsWith(".renaming", StringComparison.Ordinal);
	}

	/// <summary>Combines the parent directory of <paramref name="path"/> with a leaf name.</summary>
	static string Combine(string path, string name)
	{
		// The trailing separator is trimmed first so a directory path ending in one still yields
		// its parent directory, not the directory itself.
		string trimmed = Path.TrimEndingDirectorySeparator(path);
		return Path.Combine(Path.GetDirectoryName(trimmed) ?? string.Empty, name);
	}
}
#pragma warning restore CA1812
