/*
 * Holds an observable list of image items, capped at MaxFiles, that starts from the definition's
 * default keys. SetItems reconciles the list with a new sequence in place instead of rebuilding
 * it. GetValue reports the item keys, or null when the list is empty.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Options.Wpf.Definitions.Fields;

namespace Options.Wpf.ViewModels.Fields;

public sealed class ImagesListFieldViewModel : FieldViewModel
{
	public ImagesListFieldViewModel(ImagesListFieldDefinition definition)
		: base(definition.Key, definition.Label, definition.Description, definition.IsRequired)
	{
		MaxFiles = definition.MaxFiles;
		// Any add, remove or replace raises a change notification for Items as a whole.
		Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Items));

		if (definition.DefaultValue is { Count: > 0 })
		{
			foreach (var key in definition.DefaultValue.Take(MaxFiles))
			{
				// Each default key serves as both key and path, with no bitmap.
				Items.Add(new ImagesListItem(key, key));
			}
		}
	}

	public ObservableCollection<ImagesListItem> Items { get; } = new();

	public int MaxFiles { get; }

	public void SetItems(System.Collections.Generic.IEnumerable<ImagesListItem> items)
	{
		// Blank keys are dropped before the cap is applied. For example, MaxFiles 2 with keys "",
		// "a", "b", "c" leaves a and b.
		var normalized = (items ?? System.Array.Empty<ImagesListItem>())
			.Where(item => !string.IsNullOrWhiteSpace(item.Key))
			.Take(MaxFiles)
			.ToList();

		// Surplus items are trimmed from the end, only changed positions are replaced and new
		// items are appended, so unchanged items keep their place and raise no events.
		while (Items.Count > normalized.Count)
		{
			Items.RemoveAt(Items.Count - 1);
		}

		var overlap = System.Math.Min(Items.Count, normalized.Count);
		for (var index = 0; index < overlap; index++)
		{
			if (!AreEqual(Items[index], normalized[index]))
			{
				Items[index] = normalized[index];
			}
		}

		for (var index = overlap; index < normalized.Count; index++)
		{
			Items.Add(normalized[index]);
		}
	}

	public override object? GetValue() =>
		Items.Count == 0
			? null
			: Items.Select(item => item.Key)
				.Where(id => !string.IsNullOrWhiteSpace(id))
				.ToList();

	/// <summary>
	/// Bitmaps are compared by reference, so an equal-looking image from a different source counts
	/// as a change.
	/// </summary>
	private static bool AreEqual(ImagesListItem left, ImagesListItem right) =>
		string.Equals(left.Key, right.Key, System.StringComparison.Ordinal) &&
		string.Equals(left.Path, right.Path, System.StringComparison.Ordinal) &&
		ReferenceEquals(left.Bitmap, right.Bitmap);
}

public sealed class ImagesListItem
{
	public ImagesListItem(string key, string? path = null, System.Windows.Media.ImageSource? bitmap = null)
	{
		Key = key;
		Path = path;
		Bitmap = bitmap;
	}

	public string Key { get; }

	public string? Path { get; }

	public System.Windows.Media.ImageSource? Bitmap { get; }

	/// <summary>
	/// The bitmap is preferred for previews, and the path is used only when no bitmap is set.
	/// </summary>
	public object? PreviewSource => (object?)Bitmap ?? Path;
}
