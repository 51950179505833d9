/*
 * Draws a dashed outline around an ImageItem and places eight thumb handles on its corners and
 * edge midpoints, which drive its resize. Sizes and pen widths are divided by PainterView's view
 * scale so handles and lines keep a constant on-screen size at any zoom. Each thumb's drag start,
 * delta and completion call BeginResize, ResizeCorner or ResizeSide, and EndResize with that
 * handle's sign pair. RefreshForScale redoes measure, arrange and render so the scale-dependent
 * sizes are picked up.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace NorbeTo.UserControls.Painter;

internal sealed class ImageItemResizeAdorner : Adorner
{
	private readonly ImageItem _image;
	private readonly VisualCollection _visuals;
	private readonly Handle[] _handles;

	public ImageItemResizeAdorner(ImageItem image) : base(image)
	{
		_image = image;
		IsClipEnabled = false;
		_visuals = new VisualCollection(this);
		// Signs give the handle's position: -1 is left or top, 1 is right or bottom, 0 is centred;
		// CreateHandle adds each thumb to _visuals in this order.
		_handles =
		[
			CreateHandle(-1, -1, Cursors.SizeNWSE),
			CreateHandle(1, -1, Cursors.SizeNESW),
			CreateHandle(-1, 1, Cursors.SizeNESW),
			CreateHandle(1, 1, Cursors.SizeNWSE),
			CreateHandle(0, -1, Cursors.SizeNS),
			CreateHandle(1, 0, Cursors.SizeWE),
			CreateHandle(0, 1, Cursors.SizeNS),
			CreateHandle(-1, 0, Cursors.SizeWE)
		];
	}

	protected override int VisualChildrenCount => _visuals.Count;

	protected override Visual GetVisualChild(int index) => _visuals[index];

	protected override Size MeasureOverride(Size constraint)
	{
		var handleSize = GetHandleSize();
		// The scale is clamped to at least 0.001 so the division never hits zero; at scale 2 the
		// border is 0.5 units, still one screen pixel.
		var borderThickness = 1 / Math.Max(PainterView.GetViewScale(_image), 0.001);
		foreach (var handle in _handles)
		{
			handle.Thumb.Width = handleSize;
			handle.Thumb.Height = handleSize;
			handle.Thumb.BorderThickness = new Thickness(borderThickness);
			handle.Thumb.Measure(new Size(handleSize, handleSize));
		}

		// Returning the adorned element's size makes the outline match the image exactly.
		return AdornedElement.RenderSize;
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var handleSize = GetHandleSize();
		var halfHandleSize = handleSize / 2;
		foreach (var (thumb, xSign, ySign) in _handles)
		{
			// Handles are centred on the edges: at width 100 and handle size 10, xSign -1 gives x
			// -5, 1 gives 95, and 0 gives 45.
			var x = xSign switch
			{
				< 0 => -halfHandleSize,
				> 0 => finalSize.Width - halfHandleSize,
				_ => (finalSize.Width - handleSize) / 2
			};
			var y = ySign switch
			{
				< 0 => -halfHandleSize,
				> 0 => finalSize.Height - halfHandleSize,
				_ => (finalSize.Height - handleSize) / 2
			};
			thumb.Arrange(new Rect(x, y, handleSize, handleSize));
		}

		return finalSize;
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		var scale = Math.Max(PainterView.GetViewScale(_image), 0.001);
		// A pen width of 1/scale keeps the dashed outline one screen pixel wide; freezing it lets
		// WPF render it without change tracking.
		Pen pen = new(new SolidColorBrush(Color.FromArgb(168, 255, 255, 255)), 1 / scale);
		pen.DashStyle = new DashStyle([4, 2], 0);
		pen.Freeze();
		drawingContext.DrawRectangle(null, pen, new Rect(0, 0, ActualWidth, ActualHeight));
	}

	internal void RefreshForScale()
	{
		InvalidateMeasure();
		InvalidateArrange();
		InvalidateVisual();
	}

	private Handle CreateHandle(int xSign, int ySign, Cursor cursor)
	{
		Thumb thumb = new()
		{
			Cursor = cursor,
			Background = Brushes.White,
			BorderBrush = new SolidColorBrush(Color.FromRgb(42, 42, 42)),
			BorderThickness = new Thickness(1)
		};
		// Corner handles have both signs nonzero; if the style resource is not found, the inline
		// defaults above stay.
		var styleKey = xSign != 0 && ySign != 0
			? "ImageAdornerCornerThumbStyle"
			: "ImageAdornerSideThumbStyle";
		if (_image.TryFindResource(styleKey) is Style handleStyle)
			thumb.Style = handleStyle;
		thumb.DragStarted += (_, _) => _image.BeginResize(xSign, ySign);
		// The drag offsets are not passed on; ImageItem works out the new size itself.
		thumb.DragDelta += (_, _) =>
		{
			if (xSign != 0 && ySign != 0)
				_image.ResizeCorner(xSign, ySign);
			else
				_image.ResizeSide(xSign, ySign);
		};
		thumb.DragCompleted += (_, _) => _image.EndResize();
		_visuals.Add(thumb);
		return new Handle(thumb, xSign, ySign);
	}

	/// <summary>
	/// Keeps handles 10 screen pixels across; at scale 0.5 they are 20 units.
	/// </summary>
	private double GetHandleSize() => 10 / Math.Max(PainterView.GetViewScale(_image), 0.001);

	private sealed record Handle(Thumb Thumb, int XSign, int YSign);
}
