/*
 * Handles rectangle and lasso marquee input on the Ink surface, and also holds dependency-property
 * callbacks, tool coercion and the forwarding of arrow-text work. Each mouse handler returns
 * whether it consumed the event. Rectangle state is the nullable _rectangleMarqueStart and lasso
 * state is _lassoMarquePoints; CancelPendingMarque resets both. A finished shape goes to
 * SetActiveMarqueSelection as a list of polygon vertices in Ink coordinates. Arrow-text calls pass
 * through one lazily created controller, and a context object carries callbacks from that
 * controller back into this view.
 */
using NorbeTo.UserControls.Painter.History.Commands;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History;
using NorbeTo.UserControls.Painter.Tools;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace NorbeTo.UserControls.Painter
{
    public partial class PainterView : UserControl, IPainterHistoryTarget
    {
        /// <summary>
        /// Hands the new image to the image controller, schedules a bottom-layer selection only
        /// while the view is active, and always schedules a preview render; Stopwatch ticks time
        /// the whole callback for the begin/end log lines.
        /// </summary>
        private static void OnBaseImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PainterView)d;
            var startedTicks = Stopwatch.GetTimestamp();
            PainterDebug.Write($"[Painter][StartupPerf][BaseImageChanged][Begin] isActive={view.IsActive} old={FormatBitmap(e.OldValue as BitmapSource)} new={FormatBitmap(e.NewValue as BitmapSource)} layers={view.PainterLayers.Count} drawingLayers={view._session.DrawingLayers.Count}");
            view._imageController.ApplyBaseImageChanged(view.BaseImage, view.CreateImageBaseImageChangedContext());
            if (view.IsActive)
            {
                view.ScheduleSelectBottomLayer();
            }
            view.SchedulePreviewRender("BaseImageChanged");
            PainterDebug.Write($"[Painter][StartupPerf][BaseImageChanged][End] totalMs={TicksToMilliseconds(Stopwatch.GetTimestamp() - startedTicks):0.###} isActive={view.IsActive} hasSurface={view.HasPainterSurface} painter={view.PainterBitmapWidth}x{view.PainterBitmapHeight} layers={view.PainterLayers.Count} drawingLayers={view._session.DrawingLayers.Count} imageChildren={view.ImageCanvas?.Children.Count ?? 0}");
        }

        /// <summary>
        /// Asks the tool controller for a tool allowed under the current toolbar visibility and
        /// mask-editing flags, and writes Tool back only when that answer differs from the current
        /// tool.
        /// </summary>
        private void ApplyToolAvailability()
        {
            var coercedTool = PainterToolController.CoerceAvailableTool(Tool, CreateToolAvailabilityContext());
            if (coercedTool != Tool)
            {
                Tool = coercedTool;
            }
        }

        private PainterToolAvailabilityContext CreateToolAvailabilityContext()
        {
            return new PainterToolAvailabilityContext(
                ShowToolbar,
                ShowDrawingToolbar,
                ShowSoftBrushToolbar,
                ShowMarqueToolbar,
                ShowMoveToolbar,
                IsLayerMaskEditing,
                IsShapeMaskEditing);
        }

        /// <summary>
        /// Walks up the visual tree starting with start itself, so start is returned if it is
        /// already a T; returns null on a null start or when no ancestor matches.
        /// </summary>
        private static T? FindVisualAncestor<T>(DependencyObject? start) where T : DependencyObject
        {
            for (var current = start; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is T typed)
                {
                    return typed;
                }
            }

            return null;
        }

        public bool IsMoveMode
        {
            get => (bool)GetValue(IsMoveModeProperty);
            set => SetValue(IsMoveModeProperty, value);
        }

        public Color BrushColor
        {
            get => (Color)GetValue(BrushColorProperty);
            set => SetValue(BrushColorProperty, value);
        }

        public Color SoftBrushColor
        {
            get => (Color)GetValue(SoftBrushColorProperty);
            set => SetValue(SoftBrushColorProperty, value);
        }

        public double BrushSize
        {
            get => (double)GetValue(BrushSizeProperty);
            set => SetValue(BrushSizeProperty, value);
        }

        public double SoftBrushSize
        {
            get => (double)GetValue(SoftBrushSizeProperty);
            set => SetValue(SoftBrushSizeProperty, value);
        }

        public double SoftBrushHardness
        {
            get => (double)GetValue(SoftBrushHardnessProperty);
            set => SetValue(SoftBrushHardnessProperty, value);
        }

        public double SoftBrushSpacing
        {
            get => (double)GetValue(SoftBrushSpacingProperty);
            set => SetValue(SoftBrushSpacingProperty, value);
        }

        public double ShapeMaskFeather
        {
            get => (double)GetValue(ShapeMaskFeatherProperty);
            set => SetValue(ShapeMaskFeatherProperty, value);
        }

        public double ShapeMaskMargin
        {
            get => (double)GetValue(ShapeMaskMarginProperty);
            set => SetValue(ShapeMaskMarginProperty, value);
        }

        private static void OnShapeMaskSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PainterView)d).OnShapeMaskSettingsChanged();
        }

        private static void OnBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PainterView)d).ApplyBrush();
        }

        private static void OnSoftBrushSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PainterView)d).RefreshPainterCursor();
        }

        /// <summary>
        /// Begin, Complete and Cancel get a fresh context because they may commit history or change
        /// layers; Update only moves the tip.
        /// </summary>
        private void BeginArrowText(Point start) => GetArrowTextController().Begin(start, CreateArrowTextContext());
        private void UpdateArrowText(Point tip) => GetArrowTextController().Update(tip);
        private void CompleteArrowText(Point tip) => GetArrowTextController().Complete(tip, CreateArrowTextContext());
        private void CancelPendingArrowText() => GetArrowTextController().Cancel(CreateArrowTextContext());
        /// <summary>
        /// Runs after any arrow-text edit: drops the cached annotation preview, then refreshes
        /// generation state and the instruction text.
        /// </summary>
        internal void NotifyArrowTextChanged()
        {
            InvalidateAnnotationLayerPreview();
            UpdateDrawingGenerationState();
            UpdateInstruction();
        }
        /// <summary>
        /// Builds the "before" snapshot by capturing the item as it is now and overwriting the
        /// edited fields with the values passed in, so any field not listed keeps its current value
        /// in both snapshots; the pair is then committed under name.
        /// </summary>
        internal void CommitArrowTextGeometryChanged(ArrowTextItem item, string beforeText, Point beforeLabelCenter, Point beforeTip, Brush? beforeBrush, double beforeThickness, ImageSource? beforeImageSource, int beforeZIndex, string name)
        {
            var before = GetArrowTextController().CaptureSnapshot(item) with
            {
                Text = beforeText,
                LabelCenter = beforeLabelCenter,
                Tip = beforeTip,
                ArrowBrush = beforeBrush,
                ArrowThickness = beforeThickness,
                ImageSource = beforeImageSource,
                ZIndex = beforeZIndex
            };
            CommitArrowTextChanged(item, before, GetArrowTextController().CaptureSnapshot(item), name);
            UpdateInstruction();
        }
        internal void CommitArrowTextRemoved(ArrowTextItem item) => GetArrowTextController().Remove(item, CreateArrowTextContext());
        internal void ResolveArrowTextLabelCollision(ArrowTextItem movedItem) => GetArrowTextController().ResolveLabelCollision(movedItem, ResolveDrawingSizes());
        internal void ResolveArrowTextTipCollision(ArrowTextItem movedItem) => GetArrowTextController().ResolveTipCollision(movedItem, ResolveDrawingSizes());

        /// <summary>
        /// Created on first use and bound to AnnotationCanvas; every later call reuses the same
        /// instance.
        /// </summary>
        private PainterArrowTextController GetArrowTextController()
        {
            return _arrowTextController ??= new PainterArrowTextController(AnnotationCanvas);
        }

        /// <summary>
        /// Tool is read into the context when it is built, while the last lambda reads Tool only
        /// when called. Text entry is queued with Dispatcher.BeginInvoke, so it starts after the
        /// current call returns rather than inside it.
        /// </summary>
        private ArrowTextContext CreateArrowTextContext()
        {
            return new ArrowTextContext(
                Tool,
                ResolveDrawingSizes,
                () => GetArrowTextController().CaptureSnapshots(),
                CommitArrowTextsReplaced,
                BringToFront,
                () => PainterLayers.Any(layer => layer.Kind == PainterLayerKind.ArrowTextGroup),
                EnsureArrowTextLayer,
                UpdateInstruction,
                item => Dispatcher.BeginInvoke(item.BeginTextEntry),
                item => item.ApplyTool(Tool));
        }
        /// <summary>
        /// The layer list is rebuilt first so that the arrow-text group entry exists before it is
        /// selected and the layer order is applied.
        /// </summary>
        private void EnsureArrowTextLayer()
        {
            RebuildPainterLayers();
            SelectLayerByTarget(AnnotationCanvas, PainterLayerKind.ArrowTextGroup);
            ApplyLayerOrder();
        }
        /// <summary>
        /// Clear goes through the full context, which includes the CommitArrowTextsReplaced
        /// callback; the variant below only receives UpdateInstruction.
        /// </summary>
        private void ClearArrowTexts()
        {
            InvalidateAnnotationLayerPreview();
            GetArrowTextController().Clear(CreateArrowTextContext());
        }
        private void ClearArrowTextsWithoutHistory()
        {
            InvalidateAnnotationLayerPreview();
            GetArrowTextController().ClearWithoutHistory(UpdateInstruction);
        }

        /// <summary>
        /// SetCurrentValue updates the value without replacing a binding on InstructionProperty.
        /// </summary>
        private void UpdateInstruction()
        {
            SetCurrentValue(InstructionProperty, GetArrowTextController().ResolveInstruction(
                IsActive,
                IsAnnotationLayerVisible,
                AnnotationCanvas.Visibility));
        }

        private PainterDrawingSizeResolver.Sizes ResolveDrawingSizes()
        {
            return PainterDrawingSizeResolver.Resolve(PainterPixelWidth, PainterPixelHeight);
        }

        /// <summary>
        /// Only the left button starts a drag. The old selection's visuals are cleared with
        /// publishInactive false, so SelectedBitmap and IsSelectedAreaActive keep their values
        /// until the drag ends. A zero-size preview is drawn at once, and Ink captures the mouse so
        /// moves and the release still reach it outside its bounds.
        /// </summary>
        private bool BeginRectangleMarque(MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                PainterDebug.Write($"[Painter][Marque][Rectangle][Begin][Ignored] button={e.ChangedButton}");
                return false;
            }

            DeselectMarque(false);

            _rectangleMarqueStart = e.GetPosition(Ink);
            PainterDebug.Write($"[Painter][Marque][Rectangle][Begin] point={FormatPoint(_rectangleMarqueStart.Value)} tool={Tool} {FormatMarqueVisualState()}");
            DrawRectangleMarquePreview(_rectangleMarqueStart.Value, _rectangleMarqueStart.Value);
            Ink.CaptureMouse();
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Does nothing unless a drag has started and the left button is still held.
        /// </summary>
        private bool UpdateRectangleMarque(MouseEventArgs e)
        {
            if (!_rectangleMarqueStart.HasValue || e.LeftButton != MouseButtonState.Pressed)
            {
                return false;
            }

            var current = e.GetPosition(Ink);
            DrawRectangleMarquePreview(_rectangleMarqueStart.Value, current);
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// The button is not checked here; any release after a start ends the drag.
        /// </summary>
        private bool CompleteRectangleMarque(MouseButtonEventArgs e)
        {
            if (!_rectangleMarqueStart.HasValue)
            {
                PainterDebug.Write($"[Painter][Marque][Rectangle][Complete][Ignored] reason=no-start {FormatMarqueVisualState()}");
                return false;
            }

            var end = e.GetPosition(Ink);
            var rect = NormalizeRect(_rectangleMarqueStart.Value, end);
            PainterDebug.Write($"[Painter][Marque][Rectangle][Complete] start={FormatPoint(_rectangleMarqueStart.Value)} end={FormatPoint(end)} rect={FormatRect(rect)}");
            // The start point and the capture are cleared before the selection is applied, so a
            // further move or release cannot extend this drag.
            _rectangleMarqueStart = null;
            if (Ink.IsMouseCaptured)
            {
                Ink.ReleaseMouseCapture();
            }

            // Both sides must be at least 2 units. For example, start (10,10) and end (11,50) give
            // width 1, so the rectangle is rejected and the full deselect runs.
            if (rect.Width >= 2d && rect.Height >= 2d)
            {
                // Corners are passed clockwise from top-left as a four-point polygon.
                SetActiveMarqueSelection(
                [
                    rect.TopLeft,
                    rect.TopRight,
                    rect.BottomRight,
                    rect.BottomLeft
                ], true);
            }
            else
            {
                PainterDebug.Write($"[Painter][Marque][Rectangle][Complete][Rejected] rect={FormatRect(rect)} reason=too-small");
                DeselectMarque();
            }

            e.Handled = true;
            return true;
        }

        /// <summary>
        /// The first click deselects, stores the point and captures the mouse. Later clicks close
        /// the lasso on a double-click or near the first point, but only when there are at least
        /// three points; otherwise they append a point. The closing click is never added. For
        /// example, with points A and B, a double-click at C adds C on its first click (3 points)
        /// and closes on its second click.
        /// </summary>
        private bool AddLassoMarquePoint(MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                PainterDebug.Write($"[Painter][Marque][Lasso][Point][Ignored] button={e.ChangedButton}");
                return false;
            }

            var point = e.GetPosition(Ink);
            PainterDebug.Write($"[Painter][Marque][Lasso][Point] point={FormatPoint(point)} existingPoints={_lassoMarquePoints.Count} clickCount={e.ClickCount} closeToFirst={(_lassoMarquePoints.Count > 0 && IsNearFirstLassoPoint(point))} {FormatMarqueVisualState()}");
            if (_lassoMarquePoints.Count == 0)
            {
                DeselectMarque();
                _lassoMarquePoints.Add(point);
                Ink.CaptureMouse();
                DrawLassoMarquePreview(point);
                e.Handled = true;
                return true;
            }

            if (e.ClickCount > 1 && _lassoMarquePoints.Count >= 3)
            {
                CompleteLassoMarque(point, "double-click");
                e.Handled = true;
                return true;
            }

            if (_lassoMarquePoints.Count >= 3 && IsNearFirstLassoPoint(point))
            {
                CompleteLassoMarque(point, "first-point");
                e.Handled = true;
                return true;
            }

            _lassoMarquePoints.Add(point);
            DrawLassoMarquePreview(point);
            e.Handled = true;
            return true;
        }

        private void CompleteLassoMarque(Point closingPoint, string reason)
        {
            // The points are copied before the list is cleared. Callers only close with three or
            // more points, so points[0] exists; closingPoint is used only in the log line.
            var points = _lassoMarquePoints.ToArray();
            PainterDebug.Write($"[Painter][Marque][Lasso][Close] reason={reason} points={points.Length} closingPoint={FormatPoint(closingPoint)} first={FormatPoint(points[0])}");
            _lassoMarquePoints.Clear();
            if (Ink.IsMouseCaptured)
            {
                Ink.ReleaseMouseCapture();
            }

            SetActiveMarqueSelection(points, false);
        }

        /// <summary>
        /// No button check is made, so the rubber-band line follows the cursor between clicks for
        /// as long as a lasso is in progress.
        /// </summary>
        private bool UpdateLassoMarquePreview(MouseEventArgs e)
        {
            if (_lassoMarquePoints.Count == 0)
            {
                return false;
            }

            var current = e.GetPosition(Ink);
            DrawLassoMarquePreview(current);
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Resets both drag modes and removes only the pending preview shapes; the visuals of an
        /// active selection are left alone.
        /// </summary>
        private void CancelPendingMarque()
        {
            PainterDebug.Write($"[Painter][Marque][CancelPending] rectangleStart={FormatNullablePoint(_rectangleMarqueStart)} lassoPoints={_lassoMarquePoints.Count} {FormatMarqueVisualState()}");
            _rectangleMarqueStart = null;
            _lassoMarquePoints.Clear();
            ClearPendingMarqueVisuals();
            if (Ink.IsMouseCaptured)
            {
                Ink.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Passing false keeps the published SelectedBitmap and IsSelectedAreaActive, as
        /// BeginRectangleMarque does; the default also nulls the bitmap and marks the area
        /// inactive.
        /// </summary>
        private void DeselectMarque(bool publishInactive = true)
        {
            PainterDebug.Write($"[Painter][Marque][Deselect][Begin] active={IsSelectedAreaActive} publishInactive={publishInactive} aiGenerationLayer={_activeAiGenerationSelectionLayerId?.ToString() ?? "null"} selectedBitmap={FormatBitmap(SelectedBitmap)} {FormatMarqueVisualState()}");
            CancelPendingMarque();
            ClearActiveMarqueVisuals();
            if (publishInactive)
            {
                SetCurrentValue(SelectedBitmapProperty, null);
                SetCurrentValue(IsSelectedAreaActiveProperty, false);
            }
            PainterDebug.Write($"[Painter][Marque][Deselect][End] {FormatMarqueVisualState()}");
        }

        /// <summary>
        /// Deselect is enabled when a selection is active, lasso points exist or a rectangle drag
        /// is pending.
        /// </summary>
        private void ShowMarqueContextMenu(MouseButtonEventArgs e)
        {
            PainterDebug.Write($"[Painter][Marque][ContextMenu] active={IsSelectedAreaActive} lassoPoints={_lassoMarquePoints.Count} rectanglePending={_rectangleMarqueStart.HasValue}");
            var menu = new ContextMenu();
            var deselectItem = new MenuItem
            {
                Header = "Deselect",
                IsEnabled = IsSelectedAreaActive || _lassoMarquePoints.Count > 0 || _rectangleMarqueStart.HasValue
            };
            deselectItem.Click += (_, _) => DeselectMarque();
            menu.Items.Add(deselectItem);
            menu.PlacementTarget = Ink;
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Rebuilds the preview from scratch on every call, replacing the previous pending shape.
        /// </summary>
        private void DrawRectangleMarquePreview(Point start, Point end)
        {
            EnsureMarqueOverlayLayer();
            ClearPendingMarqueVisuals();
            var rect = NormalizeRect(start, end);
            // The stroke is divided by the view scale so that it stays about one screen pixel at
            // any zoom, e.g. scale 4 gives 0.25; the 0.001 floor avoids dividing by zero or a
            // negative scale.
            var rectangle = new Rectangle
            {
                Tag = "pending",
                Width = rect.Width,
                Height = rect.Height,
                Stroke = Brushes.White,
                StrokeThickness = 1d / Math.Max(EffectiveViewScale, 0.001),
                StrokeDashArray =
                [
                    4,
                    2
                ],
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };
            // NormalizeRect gives a top-left corner and positive size, so dragging up or left
            // still places the shape correctly.
            Canvas.SetLeft(rectangle, rect.Left);
            Canvas.SetTop(rectangle, rect.Top);
            MarqueCanvas.Children.Add(rectangle);
        }

        /// <summary>
        /// Draws an open polyline through the stored points plus the cursor, then a circle around
        /// the first point showing where a click closes the lasso.
        /// </summary>
        private void DrawLassoMarquePreview(Point currentPoint)
        {
            EnsureMarqueOverlayLayer();
            ClearPendingMarqueVisuals();
            // Append yields a new sequence, so the cursor point is never added to
            // _lassoMarquePoints.
            var points = new PointCollection(_lassoMarquePoints.Append(currentPoint));
            var polyline = new Polyline
            {
                Tag = "pending",
                Points = points,
                Stroke = Brushes.Cyan,
                StrokeThickness = 2d / Math.Max(EffectiveViewScale, 0.001),
                StrokeDashArray =
                [
                    4,
                    2
                ],
                IsHitTestVisible = false
            };
            MarqueCanvas.Children.Add(polyline);

            var first = _lassoMarquePoints[0];
            // The diameter is twice the close distance. For example, a distance of 6 gives a
            // 12-unit circle placed at first.X - 6 and first.Y - 6, which centres it on the first
            // point.
            var closeTargetSize = ResolveLassoCloseDistance() * 2d;
            var closeTarget = new Ellipse
            {
                Tag = "pending",
                Width = closeTargetSize,
                Height = closeTargetSize,
                Stroke = Brushes.Cyan,
                StrokeThickness = 2d / Math.Max(EffectiveViewScale, 0.001),
                Fill = Brushes.Transparent,
                Opacity = 0.85,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(closeTarget, first.X - closeTargetSize / 2d);
            Canvas.SetTop(closeTarget, first.Y - closeTargetSize / 2d);
            MarqueCanvas.Children.Add(closeTarget);
        }
    }
}
