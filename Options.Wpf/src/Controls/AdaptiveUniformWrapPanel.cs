/*
 * Lays out the visible children in rows of at most MaxColumns cells, where the cells in each row
 * share the panel width equally. A short last row therefore stretches its fewer items across the
 * full width. MeasureOverride first settles the panel width with ResolveMeasureWidth, then
 * MeasureRows measures each child at its cell width and adds up the row heights. ArrangeOverride
 * splits the rows the same way and reads the DesiredSize values left by measuring. It relies on
 * the measure pass having run over the same visible children.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Options.Wpf.Controls;

public sealed class AdaptiveUniformWrapPanel : Panel
{
	/// <summary>
	/// Defaults to 1. AffectsMeasure makes any change trigger a new layout pass, and GetMaxColumns
	/// treats values below 1 as 1.
	/// </summary>
	public static readonly DependencyProperty MaxColumnsProperty =
		DependencyProperty.Register(
			nameof(MaxColumns),
			typeof(int),
			typeof(AdaptiveUniformWrapPanel),
			new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure));

	public int MaxColumns
	{
		get => (int)GetValue(MaxColumnsProperty);
		set => SetValue(MaxColumnsProperty, value);
	}

	public static readonly DependencyProperty ColumnSpacingProperty =
		DependencyProperty.Register(
			nameof(ColumnSpacing),
			typeof(double),
			typeof(AdaptiveUniformWrapPanel),
			new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure));

	public double ColumnSpacing
	{
		get => (double)GetValue(ColumnSpacingProperty);
		set => SetValue(ColumnSpacingProperty, value);
	}

	public static readonly DependencyProperty RowSpacingProperty =
		DependencyProperty.Register(
			nameof(RowSpacing),
			typeof(double),
			typeof(AdaptiveUniformWrapPanel),
			new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure));

	public double RowSpacing
	{
		get => (double)GetValue(RowSpacingProperty);
		set => SetValue(RowSpacingProperty, value);
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		var visibleChildren = GetVisibleChildren();
		if (visibleChildren.Count == 0)
		{
			return new Size(0, 0);
		}

		var width = ResolveMeasureWidth(availableSize.Width, visibleChildren);
		var height = MeasureRows(visibleChildren, width);
		return new Size(width, height);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var visibleChildren = GetVisibleChildren();
		var top = 0d;
		var index = 0;
		var maxColumns = GetMaxColumns();

		while (index < visibleChildren.Count)
		{
			// The last row can hold fewer items. For example, 5 children with MaxColumns 2 give
			// rows of 2, 2 and 1, and the lone last item gets the whole width.
			var rowCount = Math.Min(maxColumns, visibleChildren.Count - index);
			var itemWidth = GetItemWidth(finalSize.Width, rowCount);
			var rowHeight = 0d;

			for (var column = 0; column < rowCount; column++)
			{
				// Every cell in the row is arranged at the height of the row's tallest child,
				// taken from the measure pass.
				rowHeight = Math.Max(rowHeight, visibleChildren[index + column].DesiredSize.Height);
			}

			for (var column = 0; column < rowCount; column++)
			{
				var child = visibleChildren[index + column];
				var left = column * (itemWidth + ColumnSpacing);
				child.Arrange(new Rect(left, top, itemWidth, rowHeight));
			}

			// Spacing is also added after the final row, but it has no effect because finalSize is
			// returned unchanged.
			top += rowHeight + RowSpacing;
			index += rowCount;
		}

		return finalSize;
	}

	private List<UIElement> GetVisibleChildren()
	{
		// Collapsed children take no cell at all, while Hidden children still occupy one.
		return InternalChildren
			.OfType<UIElement>()
			.Where(child => child.Visibility != Visibility.Collapsed)
			.ToList();
	}

	private double ResolveMeasureWidth(double availableWidth, IReadOnlyList<UIElement> children)
	{
		// A finite width is claimed in full, clamped so it never goes below zero.
		if (!double.IsInfinity(availableWidth))
		{
			return Math.Max(0, availableWidth);
		}

		// With unbounded width, children are measured at infinity to learn their natural widths.
		// For example, a widest child of 100, 5 children, MaxColumns 3 and spacing 10 give 3*100 +
		// 2*10 = 320.
		foreach (var child in children)
		{
			child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		}

		var maxItemWidth = children.Max(child => child.DesiredSize.Width);
		var columns = Math.Min(GetMaxColumns(), children.Count);
		return maxItemWidth * columns + ColumnSpacing * Math.Max(0, columns - 1);
	}

	private double MeasureRows(IReadOnlyList<UIElement> children, double width)
	{
		var height = 0d;
		var index = 0;
		var maxColumns = GetMaxColumns();

		while (index < children.Count)
		{
			var rowCount = Math.Min(maxColumns, children.Count - index);
			var itemWidth = GetItemWidth(width, rowCount);
			var rowHeight = 0d;

			for (var column = 0; column < rowCount; column++)
			{
				var child = children[index + column];
				// Each child is measured at its cell width with unbounded height, so its height
				// reflects that width.
				child.Measure(new Size(itemWidth, double.PositiveInfinity));
				rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
			}

			height += rowHeight;
			index += rowCount;

			// Spacing goes only between rows, so the measured height has no trailing gap.
			if (index < children.Count)
			{
				height += RowSpacing;
			}
		}

		return height;
	}

	private double GetItemWidth(double width, int columns)
	{
		// For example, width 320, 3 columns and spacing 10 give (320 - 20) / 3 = 100. The result
		// is clamped at zero, and Math.Max(1, columns) guards against dividing by zero.
		return Math.Max(0, (width - ColumnSpacing * Math.Max(0, columns - 1)) / Math.Max(1, columns));
	}

	private int GetMaxColumns()
	{
		return Math.Max(1, MaxColumns);
	}
}
