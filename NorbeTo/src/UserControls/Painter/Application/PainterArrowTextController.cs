/*
 * Manages arrow-with-label annotations on a canvas: creating one by dragging, removing or clearing
 * them, snapshotting and restoring them for undo, and moving a new item away from overlaps. Begin
 * captures the before-state and adds a zero-length item, Update stretches it while dragging, and
 * Complete or Cancel ends the gesture. Complete moves the label and then the tip off other items,
 * commits before and after snapshots to history through the context, and opens text entry.
 * Collision resolution scans rings of candidate points around the original position and takes the
 * first one inside the canvas that no longer collides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorbeTo.Domain.Generation.Enums;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter.Application
{
    internal sealed class PainterArrowTextController
    {
        private Canvas _annotationCanvas;
        private ArrowTextItem _pendingItem;
        private Point _pendingStart;
        /// <summary>
        /// Before-state taken in Begin and used by Complete as the undo baseline; reset to empty
        /// after a commit or a cancel.
        /// </summary>
        private ArrowTextSnapshot[] _pendingBefore;
        private UIElement _captureElement;

        public PainterArrowTextController(Canvas annotationCanvas)
        {
            _annotationCanvas = annotationCanvas;
            _pendingBefore = [];
        }

        public ArrowTextItem PendingItem => _pendingItem;

        public bool HasPendingItem => _pendingItem != null;

        public void Begin(Point start, ArrowTextContext context)
        {
            // Captured before the new item is added, so the history before-state excludes it.
            _pendingBefore = context.CaptureSnapshots();
            var item = new ArrowTextItem(context.ResolveSizes());
            item.ApplyTool(context.Tool);
            _annotationCanvas.Children.Add(item);
            // Starts as a zero-length arrow at the press point; Update stretches it toward the
            // pointer.
            item.SetGeometry(start, start);
            context.BringToFront(item);
            if (!context.HasArrowTextLayer())
            {
                context.EnsureArrowTextLayer();
            }

            _pendingItem = item;
            _pendingStart = start;
        }

        public void Update(Point tip)
        {
            _pendingItem?.SetGeometry(_pendingStart, tip);
        }

        public void Complete(Point tip, ArrowTextContext context)
        {
            if (_pendingItem == null)
            {
                return;
            }

            // Applies the release position first, so the collision checks below use the final
            // geometry.
            Update(tip);
            var item = _pendingItem;
            _pendingItem = null;
            // Label is resolved before the tip; the tip step keeps the label center that this step
            // may have moved.
            ResolveLabelCollision(item, context.ResolveSizes());
            ResolveTipCollision(item, context.ResolveSizes());
            context.UpdateInstruction();
            // The after-state is captured following the collision adjustments, so undo and redo
            // reproduce the adjusted positions.
            context.CommitReplaced(_pendingBefore, context.CaptureSnapshots(), "Add arrow text");
            context.EnsureArrowTextLayer();
            _pendingBefore = [];
            context.BeginTextEntry(item);
        }

        public void Cancel(ArrowTextContext context)
        {
            if (_pendingItem == null)
            {
                return;
            }

            // No history entry is made, because Begin's snapshots were never committed.
            _annotationCanvas.Children.Remove(_pendingItem);
            _pendingItem = null;
            _pendingBefore = [];
            ReleaseCapture();
            context.UpdateInstruction();
        }

        public void Clear(ArrowTextContext context)
        {
            var before = context.CaptureSnapshots();
            // Removes every child of the canvas, not only arrow items; the history after-state is
            // empty.
            _annotationCanvas.Children.Clear();
            context.UpdateInstruction();
            context.CommitReplaced(before, [], "Clear arrow texts");
        }

        /// <summary>
        /// Same clearing as Clear but with no history entry, for resets that should not be
        /// undoable.
        /// </summary>
        public void ClearWithoutHistory(Action updateInstruction)
        {
            _annotationCanvas.Children.Clear();
            updateInstruction();
        }

        public GenerationInstruction? ResolveInstruction(bool isActive, bool isAnnotationLayerVisible, Visibility annotationVisibility)
        {
            var allowed = isAnnotationLayerVisible &&
                          annotationVisibility == Visibility.Visible;
            // Ignores the item still being dragged, hidden items and items with blank text, so a
            // fresh arrow yields no instruction until text is entered.
            var hasCompleteItem = _annotationCanvas.Children.OfType<ArrowTextItem>()
                .Any(item => !ReferenceEquals(item, _pendingItem) &&
                             item.Visibility == Visibility.Visible &&
                             !string.IsNullOrWhiteSpace(item.Text));
            return isActive && allowed && hasCompleteItem
                ? GenerationInstruction.ArrowWithText
                : null;
        }

        public bool TryHandlePointerDown(MouseButtonEventArgs e, DrawingTool tool)
        {
            // Only the Erase and ArrowText tools forward presses to the items.
            if (tool is not (DrawingTool.Erase or DrawingTool.ArrowText))
            {
                return false;
            }

            var point = e.GetPosition(_annotationCanvas);
            // Walks the children from last to first, so the item latest in child order gets the
            // first chance to take the press.
            foreach (var item in _annotationCanvas.Children.OfType<ArrowTextItem>().Reverse())
            {
                if (item.TryHandlePointerDownFromCanvas(point, e))
                {
                    return true;
                }
            }

            return false;
        }

        public ArrowTextSnapshot CaptureSnapshot(ArrowTextItem item)
        {
            // Index is the child position that Restore uses to reinsert the item in order.
            return new ArrowTextSnapshot(
                item,
                _annotationCanvas.Children.IndexOf(item),
                item.Text,
                item.LabelCenterOnCanvas,
                item.TipOnCanvas,
                item.ArrowBrush,
                item.ArrowThickness,
                item.ImageSource,
                Panel.GetZIndex(item));
        }

        public ArrowTextSnapshot[] CaptureSnapshots()
        {
            return _annotationCanvas.Children
                .OfType<ArrowTextItem>()
                .Select(CaptureSnapshot)
                .ToArray();
        }

        public void Restore(ArrowTextSnapshot snapshot, ArrowTextContext context)
        {
            var item = snapshot.Item;
            if (!_annotationCanvas.Children.Contains(item))
            {
                // Clamped because the canvas may now have fewer children; for example, index 5 on
                // a canvas with 2 children inserts at position 2.
                _annotationCanvas.Children.Insert(Math.Clamp(snapshot.Index, 0, _annotationCanvas.Children.Count), item);
            }

            item.Text = snapshot.Text;
            item.ArrowBrush = snapshot.ArrowBrush;
            item.ArrowThickness = snapshot.ArrowThickness;
            item.ImageSource = snapshot.ImageSource;
            item.SetGeometry(snapshot.LabelCenter, snapshot.Tip);
            context.ApplyTool(item);
            Panel.SetZIndex(item, snapshot.ZIndex);
        }

        public void Restore(IReadOnlyList<ArrowTextSnapshot> snapshots, ArrowTextContext context)
        {
            _annotationCanvas.Children.Clear();
            // Sorting by index lets each insertion land at its recorded position relative to the
            // items already restored.
            foreach (var snapshot in snapshots.OrderBy(snapshot => snapshot.Index))
            {
                Restore(snapshot, context);
            }

            context.UpdateInstruction();
        }

        public void Remove(ArrowTextItem item, ArrowTextContext context)
        {
            var before = CaptureSnapshots();
            _annotationCanvas.Children.Remove(item);
            context.UpdateInstruction();
            context.CommitReplaced(before, CaptureSnapshots(), "Remove arrow text");
        }

        public void CaptureMouse(UIElement element)
        {
            // Remembered so that ReleaseCapture, which Cancel also calls, releases the same
            // element.
            _captureElement = element;
            _captureElement.CaptureMouse();
        }

        public void ReleaseCapture()
        {
            if (_captureElement?.IsMouseCaptured == true)
            {
                _captureElement.ReleaseMouseCapture();
            }

            _captureElement = null;
        }

        public void ResolveLabelCollision(ArrowTextItem movedItem, PainterDrawingSizeResolver.Sizes sizes)
        {
            var otherItems = _annotationCanvas.Children
                .OfType<ArrowTextItem>()
                .Where(item => !ReferenceEquals(item, movedItem))
                .ToArray();

            if (otherItems.Length == 0)
            {
                return;
            }

            // Clearance is a quarter of the bounds padding; for example, padding 16 gives 4.
            var clearance = sizes.ArrowTextBoundsPadding / 4d;
            var originalCenter = movedItem.LabelCenterOnCanvas;
            if (!Collides(originalCenter))
            {
                return;
            }

            // Step is the larger of the clearance and a quarter of the label's smaller side; for
            // example, an 80x40 label with clearance 4 gives a step of 10.
            var step = Math.Max(clearance, Math.Min(movedItem.LabelWidth, movedItem.LabelHeight) / 4d);
            // Searches out to the canvas diagonal; if no candidate fits, the label stays where it
            // was.
            var maxRadius = Math.Sqrt(_annotationCanvas.Width * _annotationCanvas.Width + _annotationCanvas.Height * _annotationCanvas.Height);
            foreach (var candidate in SpiralCandidates(originalCenter, step, maxRadius))
            {
                if (!IsInsideCanvas(candidate) || Collides(candidate))
                {
                    continue;
                }

                movedItem.SetGeometry(candidate, movedItem.TipOnCanvas);
                return;
            }

            bool Collides(Point center)
            {
                var bounds = movedItem.GetLabelBounds(center, clearance);
                return otherItems.Any(item => item.CollidesWithLabel(bounds, clearance));
            }

            bool IsInsideCanvas(Point center)
            {
                var halfWidth = movedItem.LabelWidth / 2d;
                var halfHeight = movedItem.LabelHeight / 2d;
                // Treats the candidate as the label center and requires the whole label to lie
                // within the canvas.
                return center.X >= halfWidth && center.X <= _annotationCanvas.Width - halfWidth &&
                       center.Y >= halfHeight && center.Y <= _annotationCanvas.Height - halfHeight;
            }
        }

        public void ResolveTipCollision(ArrowTextItem movedItem, PainterDrawingSizeResolver.Sizes sizes)
        {
            var otherItems = _annotationCanvas.Children
                .OfType<ArrowTextItem>()
                .Where(item => !ReferenceEquals(item, movedItem))
                .ToArray();

            if (otherItems.Length == 0)
            {
                return;
            }

            var clearance = sizes.ArrowTextBoundsPadding / 4d;
            var originalTip = movedItem.TipOnCanvas;
            if (!Collides(originalTip))
            {
                return;
            }

            var headLength = sizes.ResolveArrowTextHeadLength(movedItem.ArrowThickness);
            // Keeps the arrowhead inside the canvas: head length plus half the thickness, capped
            // at half the smaller canvas side so the allowed range never inverts. For example,
            // head 12 and thickness 4 give a margin of 14.
            var tipMargin = Math.Min(
                headLength + movedItem.ArrowThickness / 2d,
                Math.Min(_annotationCanvas.Width, _annotationCanvas.Height) / 2d);
            // Step is the larger of the clearance and twice the arrow thickness.
            var step = Math.Max(clearance, movedItem.ArrowThickness * 2d);
            var maxRadius = Math.Sqrt(_annotationCanvas.Width * _annotationCanvas.Width + _annotationCanvas.Height * _annotationCanvas.Height);
            foreach (var candidate in SpiralCandidates(originalTip, step, maxRadius))
            {
                if (!IsInsideCanvas(candidate) || Collides(candidate))
                {
                    continue;
                }

                movedItem.SetGeometry(movedItem.LabelCenterOnCanvas, candidate);
                return;
            }

            bool Collides(Point tip)
            {
                // A tip position collides when the moved item's arrow, drawn to that tip, meets
                // any other item.
                return otherItems.Any(item => movedItem.ArrowCollidesWith(item, tip, clearance));
            }

            bool IsInsideCanvas(Point tip)
            {
                return tip.X >= tipMargin && tip.X <= _annotationCanvas.Width - tipMargin &&
                       tip.Y >= tipMargin && tip.Y <= _annotationCanvas.Height - tipMargin;
            }
        }

        private static IEnumerable<Point> SpiralCandidates(Point origin, double step, double maxRadius)
        {
            // Rings sit at step, 2·step and so on up to maxRadius, so nearer positions are tried
            // first. Each ring gets about circumference/step points, clamped to 16–96. With step
            // 10, radius 10 gives ceil(62.8/10) = 7, raised to 16; radius 200 gives 126, capped at
            // 96.
            for (var radius = step; radius <= maxRadius; radius += step)
            {
                var circumference = 2d * Math.PI * radius;
                var candidateCount = Math.Clamp((int)Math.Ceiling(circumference / step), 16, 96);
                for (var index = 0; index < candidateCount; index++)
                {
                    // Points are evenly spaced around each ring, starting on the positive X axis.
                    var angle = 2d * Math.PI * index / candidateCount;
                    yield return new Point(
                        origin.X + Math.Cos(angle) * radius,
                        origin.Y + Math.Sin(angle) * radius);
                }
            }
        }
    }
}
