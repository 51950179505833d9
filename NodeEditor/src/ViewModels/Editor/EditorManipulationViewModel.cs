/*
 * Drives the editor canvas view: cursor-anchored wheel zoom snapped to 5% steps, centre zoom,
 * panning, rubber-band node selection, and instant or animated jumps that frame one node or a set
 * of nodes. All view changes go through the ScaleTransform and TranslateTransform passed to
 * AttachView, which must be called before any zoom or pan method runs. Each manual zoom or pan
 * first calls StopZoomAnimation, which freezes a running framing animation where it stands and
 * releases its awaiter, so the animation's end handler cannot overwrite the newer state. Selection
 * reads and writes IsSelected on the editor's Nodes and Connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Threading.Tasks;
using NodeEditor.Models;
using NodeEditor.ViewModels.Common;

namespace NodeEditor.ViewModels.Editor
{
    public sealed class EditorManipulationViewModel : BaseViewModel
    {
        /// <summary>
        /// Source of the Nodes and Connections that selection and node framing read.
        /// </summary>
        private readonly EditorViewModel _editor;
        
        // 缩放平滑配置
        private const double ZoomStep = 1.4;
        /// <summary>
        /// Wheel zoom results land on multiples of this step, e.g. 0.70, 0.75.
        /// </summary>
        private const double ZoomRaster = 0.05; // 5% 档位
        /// <summary>
        /// MinZoom and MaxZoom bound every zoom path, including explicit target scales.
        /// </summary>
        private const double MinZoom = 0.05;
        private const double MaxZoom = 8.0;
        
        // 当前缩放比例
        private double _currentZoom = 1.0;
        
        // 平移相关
        private bool _isPanning;
        
        /// <summary>
        /// Last pointer position in container coordinates; Pan moves it forward on each move, so
        /// each delta covers only the latest movement.
        /// </summary>
        private Point _panStartPoint;
        private bool _isMiddleMousePanning;

        // 变换矩阵引用
        private ScaleTransform _zoomTransform;
        /// <summary>
        /// The zoom math assumes a viewport point equals the canvas point times the scale plus this
        /// offset, e.g. targetPanX = viewportWidth / 2 - centerX * scale.
        /// </summary>
        private TranslateTransform _panTransform;
        private FrameworkElement _content;
        private FrameworkElement _viewport;
        
        // 拖框选节点相关
        private bool _isSelecting;
        private Point _selectionStart;
        private Point _selectionEnd;
        /// <summary>
        /// Non-null only while a ZoomToBoundsAsync animation runs; its identity tells that
        /// animation's Completed handler whether it is still the current one.
        /// </summary>
        private TaskCompletionSource _zoomCompletionSource;

        /// <summary>
        /// 缩放完成后回调，参数为最终缩放比例。
        /// </summary>
        public event Action<double> ZoomCompleted;

        public EditorManipulationViewModel(EditorViewModel editor)
        {
            _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        }

        /// <summary>
        /// 挂载视图提供的变换对象与容器元素
        /// </summary>
        public void AttachView(ScaleTransform zoomTransform, TranslateTransform panTransform, FrameworkElement viewport, FrameworkElement content)
        {
            _zoomTransform = zoomTransform ?? throw new ArgumentNullException(nameof(zoomTransform));
            _panTransform = panTransform ?? throw new ArgumentNullException(nameof(panTransform));
            // Viewport and content are stored without a null check, but HandleZoom,
            // ZoomViewportAtCenter and ZoomToBoundsAsync dereference both.
            _content = content;
            _viewport = viewport;
        }

        public void HandleZoom(MouseWheelEventArgs e)
        {
            // Stops a framing animation first so the new local values are not masked by it or
            // later overwritten by its Completed handler. Only ScaleX is read below, so X and Y
            // scale are kept equal.
            StopZoomAnimation();
            double oldZoom = _zoomTransform.ScaleX;

            bool scrollUp = e.Delta > 0;
            double rawStep = scrollUp ? ZoomStep : 1.0 / ZoomStep;
            // Example scrolling down from 1.0: candidate is 1 / 1.4 ≈ 0.714, and flooring to the
            // grid gives 0.70.
            double candidate = Math.Clamp(oldZoom * rawStep, MinZoom, MaxZoom);

            // 阶梯档位吸附：放大严格跳到下一个 5% 档，缩小严格跳到下一个 5% 档
            double snapped = scrollUp
                ? Math.Ceiling(candidate / ZoomRaster) * ZoomRaster
                : Math.Floor(candidate / ZoomRaster) * ZoomRaster;
            // 若候选本身就是档位（或因浮点刚好落在档位上），强制推进一档
            if (Math.Abs(snapped - oldZoom) < 1e-9)
                snapped = scrollUp ? oldZoom + ZoomRaster : oldZoom - ZoomRaster;

            // Rounding to three decimals removes floating-point noise from the grid multiply, e.g.
            // 0.7000000000000001 becomes 0.7.
            double newZoom = Math.Clamp(Math.Round(snapped, 3, MidpointRounding.AwayFromZero), MinZoom, MaxZoom);

            if (Math.Abs(newZoom - oldZoom) < 1e-6)
            {
                e.Handled = true;
                return;
            }

            Point mousePosOnViewport = e.GetPosition(_viewport);
            var transform = _content.TransformToVisual(_viewport) as MatrixTransform;
            // If the content-to-viewport transform is not a MatrixTransform, the identity is used
            // instead.
            Matrix matrix = transform?.Matrix ?? Matrix.Identity;
            // A non-invertible matrix means the canvas point under the cursor cannot be found, so
            // the wheel event is consumed without zooming.
            if (!matrix.HasInverse)
            {
                e.Handled = true;
                return;
            }
            matrix.Invert();

            Point mousePosOnCanvas = matrix.Transform(mousePosOnViewport);

            // Keeps the canvas point under the cursor fixed on screen. Example: canvas X 100, zoom
            // 1.0 to 1.4; the offset drops by 40, so 100 * 1.4 + pan - 40 = 100 * 1.0 + pan.
            _panTransform.X += (oldZoom - newZoom) * mousePosOnCanvas.X;
            _panTransform.Y += (oldZoom - newZoom) * mousePosOnCanvas.Y;

            _zoomTransform.ScaleX = _zoomTransform.ScaleY = newZoom;
            _currentZoom = newZoom;

            e.Handled = true;
        }

        /// <summary>
        /// Capturing the mouse keeps move and release events coming while the pointer leaves the
        /// element during the drag.
        /// </summary>
        public void StartPan(MouseButtonEventArgs e, FrameworkElement container, UIElement elementToCapture)
        {
            _isMiddleMousePanning = true;
            _panStartPoint = e.GetPosition(container);
            container.Cursor = Cursors.SizeAll;
            Mouse.Capture(elementToCapture);
        }

        public void StopPan(FrameworkElement container)
        {
            // Clears both panning flags that Pan checks and releases the capture taken by StartPan
            // or DeselectItems.
            _isPanning = false;
            _isMiddleMousePanning = false;
            container.Cursor = Cursors.Arrow;
            Mouse.Capture(null);
        }

        /// <summary>
        /// Example: start (10,10), move to (15,12); the offset grows by (5,2) and (15,12) becomes
        /// the new start.
        /// </summary>
        public void Pan(MouseEventArgs e, FrameworkElement container)
        {
            if (_isPanning || _isMiddleMousePanning)
            {
                Point currentPos = e.GetPosition(container);
                Vector delta = currentPos - _panStartPoint;
                StopZoomAnimation();

                _panTransform.X += delta.X;
                _panTransform.Y += delta.Y;

                _panStartPoint = currentPos;
            }
        }

        /// <summary>
        /// 按水平/垂直偏移反向平移画布
        /// </summary>
        public void MoveViewport(double horizontalOffset, double verticalOffset)
        {
            // The offsets are subtracted, so positive values move the content left and up, as
            // scrolling does.
            StopZoomAnimation();
            _panTransform.X -= horizontalOffset;
            _panTransform.Y -= verticalOffset;
        }

        /// <summary>
        /// 以视口中心为锚点按对数增量缩放
        /// </summary>
        public void ZoomViewportAtCenter(double logarithmicDelta)
        {
            StopZoomAnimation();
            double oldZoom = _zoomTransform.ScaleX;
            // The exponent makes opposite deltas cancel: ln 2 doubles the zoom and -ln 2 halves
            // it. Unlike the wheel path, no grid snapping is applied.
            double newZoom = Math.Clamp(oldZoom * Math.Exp(logarithmicDelta), MinZoom, MaxZoom);

            if (Math.Abs(newZoom - oldZoom) < 1e-6)
                return;

            // Same anchor formula as HandleZoom, but the fixed point is the viewport centre rather
            // than the cursor.
            Point center = new Point(_viewport.ActualWidth / 2.0, _viewport.ActualHeight / 2.0);
            var transform = _content.TransformToVisual(_viewport) as MatrixTransform;
            Matrix matrix = transform?.Matrix ?? Matrix.Identity;
            if (!matrix.HasInverse)
                return;
            matrix.Invert();

            Point centerOnCanvas = matrix.Transform(center);

            _panTransform.X += (oldZoom - newZoom) * centerOnCanvas.X;
            _panTransform.Y += (oldZoom - newZoom) * centerOnCanvas.Y;

            _zoomTransform.ScaleX = _zoomTransform.ScaleY = newZoom;
            _currentZoom = newZoom;
        }

        public void DrawSelection(MouseEventArgs e, UIElement canvas, Rectangle selectionRectangle)
        {
            // Does nothing unless DeselectItems has started a rubber band.
            if (_isSelecting)
            {
                Point currentPosition = e.GetPosition(canvas);
                _selectionEnd = currentPosition;

                // Normalises the rectangle so dragging left or up also works: start (50,50), end
                // (20,80) gives left 20, top 50, width 30, height 30.
                double x = Math.Min(_selectionStart.X, _selectionEnd.X);
                double y = Math.Min(_selectionStart.Y, _selectionEnd.Y);
                double width = Math.Abs(_selectionEnd.X - _selectionStart.X);
                double height = Math.Abs(_selectionEnd.Y - _selectionStart.Y);

                Canvas.SetLeft(selectionRectangle, x);
                Canvas.SetTop(selectionRectangle, y);
                selectionRectangle.Width = width;
                selectionRectangle.Height = height;
            }
        }

        /// <summary>
        /// Starts a rubber band: captures the mouse, shows a zero-size rectangle at the press point
        /// and clears every node and connection selection. DrawSelection and SelectItems act only
        /// after this sets _isSelecting.
        /// </summary>
        public void DeselectItems(MouseButtonEventArgs e, UIElement canvas, UIElement elementToCapture, Rectangle selectionRectangle)
        {
            Mouse.Capture(elementToCapture);

            _isSelecting = true;
            _selectionStart = e.GetPosition(canvas);
            _selectionEnd = _selectionStart;

            Canvas.SetLeft(selectionRectangle, _selectionStart.X);
            Canvas.SetTop(selectionRectangle, _selectionStart.Y);
            selectionRectangle.Width = 0;
            selectionRectangle.Height = 0;
            selectionRectangle.Visibility = Visibility.Visible;

            foreach (var conn in _editor.Connections)
                conn.IsSelected = false;

            foreach (var node in _editor.Nodes)
                node.IsSelected = false;

            e.Handled = true;
        }

        public void SelectItems(Rectangle selectionRectangle)
        {
            // Runs once per rubber band because _isSelecting is cleared right away. It only adds
            // selections; nodes outside stay as DeselectItems left them.
            if (_isSelecting)
            {
                _isSelecting = false;
                Mouse.Capture(null);

                double left = Canvas.GetLeft(selectionRectangle);
                double top = Canvas.GetTop(selectionRectangle);
                double width = selectionRectangle.Width;
                double height = selectionRectangle.Height;
                Rect selectionRect = new Rect(left, top, width, height);
                // Grows the rectangle by 5 on each side, so a plain click (zero size) becomes a 10
                // by 10 area that still selects a node under the pointer.
                selectionRect.Inflate(5, 5);

                foreach (var node in _editor.Nodes)
                {
                    // Node positions are compared directly with the rectangle's position on the
                    // canvas passed to DeselectItems, so both must be in the same coordinate
                    // space.
                    Rect nodeRect = new Rect(node.X, node.Y, node.Width, node.Height);
                    if (selectionRect.IntersectsWith(nodeRect))
                    {
                        node.IsSelected = true;
                    }
                }

                selectionRectangle.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 缩放视图以聚焦并完整显示指定节点
        /// </summary>
        public void ZoomToNode(
            Guid nodeId,
            double? targetScale = null,
            double padding = 40,
            TimeSpan? duration = null,
            IEasingFunction easing = null,
            bool centerOnlyWhenZoomAboveTargetScale = false)
        {
            // The task is discarded: callers that need to wait for the animation use
            // ZoomToNodeAsync.
            _ = ZoomToNodeAsync(nodeId, targetScale, padding, duration, easing, centerOnlyWhenZoomAboveTargetScale);
        }

        /// <summary>
        /// 缩放视图以聚焦并完整显示指定节点，并等待动画完成后再返回。
        /// </summary>
        public Task ZoomToNodeAsync(
            Guid nodeId,
            double? targetScale = null,
            double padding = 40,
            TimeSpan? duration = null,
            IEasingFunction easing = null,
            bool centerOnlyWhenZoomAboveTargetScale = false)
        {
            // An unknown id leaves the view unchanged and raises no ZoomCompleted.
            var node = _editor.Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (node == null)
                return Task.CompletedTask;

            // Width and height are raised to at least 1 so a node that has not been measured still
            // gives a finite zoom.
            return ZoomToBoundsAsync(
                node.X,
                node.Y,
                node.X + Math.Max(1, node.Width),
                node.Y + Math.Max(1, node.Height),
                targetScale,
                padding,
                duration,
                easing,
                centerOnlyWhenZoomAboveTargetScale);
        }

        /// <summary>
        /// 缩放视图以聚焦并完整显示指定节点集合
        /// </summary>
        public void ZoomToNodes(
            IEnumerable<Guid> nodeIds,
            double padding = 40,
            TimeSpan? duration = null,
            IEasingFunction easing = null)
        {
            _ = ZoomToNodesAsync(nodeIds, padding, duration, easing);
        }

        /// <summary>
        /// 缩放视图以聚焦并完整显示指定节点集合，并等待动画完成后再返回。
        /// </summary>
        public Task ZoomToNodesAsync(
            IEnumerable<Guid> nodeIds,
            double padding = 40,
            TimeSpan? duration = null,
            IEasingFunction easing = null)
        {
            // Duplicate ids collapse in the set; ids with no matching node are simply ignored.
            var ids = nodeIds.ToHashSet();
            if (ids.Count == 0)
                return Task.CompletedTask;

            var selectedNodes = _editor.Nodes
                .Where(node => ids.Contains(node.Id))
                .ToList();

            if (selectedNodes.Count == 0)
                return Task.CompletedTask;

            // Bounding box of all matched nodes. Example: A at (0,0) size 100x50 and B at
            // (300,200) size 100x50 give the box 0..400 by 0..250.
            double minX = selectedNodes.Min(node => node.X);
            double minY = selectedNodes.Min(node => node.Y);
            double maxX = selectedNodes.Max(node => node.X + Math.Max(1, node.Width));
            double maxY = selectedNodes.Max(node => node.Y + Math.Max(1, node.Height));

            // No target scale is passed, so the zoom always fits the whole box.
            return ZoomToBoundsAsync(minX, minY, maxX, maxY, null, padding, duration, easing, false);
        }

        /// <summary>
        /// Stops a running zoom animation where it stands: the values on screen become the base
        /// values and its awaiter is released, so its Completed handler no longer writes its older
        /// target over a newer pan or zoom.
        /// </summary>
        private void StopZoomAnimation()
        {
            if (_zoomCompletionSource == null)
                return;

            // While an animation runs these properties return the animated values; they are
            // captured first because removing the animations reverts the properties to their base
            // values.
            double scaleX = _zoomTransform.ScaleX;
            double scaleY = _zoomTransform.ScaleY;
            double panX = _panTransform.X;
            double panY = _panTransform.Y;

            _zoomTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _zoomTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _panTransform.BeginAnimation(TranslateTransform.XProperty, null);
            _panTransform.BeginAnimation(TranslateTransform.YProperty, null);

            _zoomTransform.ScaleX = scaleX;
            _zoomTransform.ScaleY = scaleY;
            _panTransform.X = panX;
            _panTransform.Y = panY;
            _currentZoom = scaleX;

            // Releases the awaiter; that animation's Completed handler will later see the field no
            // longer matches and leave the transforms alone.
            _zoomCompletionSource.TrySetResult();
            _zoomCompletionSource = null;
        }

        private Task ZoomToBoundsAsync(
            double minX,
            double minY,
            double maxX,
            double maxY,
            double? targetScale,
            double padding,
            TimeSpan? duration,
            IEasingFunction easing,
            bool centerOnlyWhenZoomAboveTargetScale)
        {
            // 强制更新布局，确保 ScaleTransform / TranslateTransform 与 ActualWidth/Height 一致
            _viewport.UpdateLayout();
            // Brings ActualWidth/Height up to date before the fit below is computed.
            _content.UpdateLayout();

            double viewportWidth = _viewport.ActualWidth;
            double viewportHeight = _viewport.ActualHeight;
            // A viewport that has not been laid out yet gets no zoom and no ZoomCompleted.
            if (viewportWidth <= 0 || viewportHeight <= 0)
            {
                return Task.CompletedTask;
            }

            double width = Math.Max(1, maxX - minX);
            double height = Math.Max(1, maxY - minY);

            // Example: viewport 800x600, padding 40, box 400x250 gives min(720/400, 520/250) =
            // min(1.8, 2.08) = 1.8. Padding larger than half the viewport makes this negative; the
            // clamp below then yields MinZoom.
            double targetZoom = targetScale ?? Math.Min(
                (viewportWidth - 2 * padding) / width,
                (viewportHeight - 2 * padding) / height);

            targetZoom = Math.Max(MinZoom, Math.Min(MaxZoom, targetZoom));
            double oldZoom = _zoomTransform.ScaleX;
            double newScale = targetZoom;

            // 仅在跳转前缩放大于目标时保持当前缩放并居中；否则缩放到目标。
            if (centerOnlyWhenZoomAboveTargetScale && targetScale.HasValue && oldZoom > targetScale.Value)
            {
                // Example: target 1.0 and current zoom 2.0 keep 2.0 and only recentre.
                newScale = oldZoom;
            }

            // 区域中心在画布逻辑坐标中的位置
            double centerX = minX + width / 2.0;
            double centerY = minY + height / 2.0;

            // 预计算目标 Pan，使区域中心对齐视口中心
            double targetPanX = viewportWidth / 2.0 - centerX * newScale;
            // Continuing the example: box centre (200,125) at scale 1.8 gives pan (400 - 360, 300
            // - 225) = (40,75).
            double targetPanY = viewportHeight / 2.0 - centerY * newScale;

            // A null, zero or negative duration applies the result at once and raises
            // ZoomCompleted synchronously.
            if (duration == null || duration.Value <= TimeSpan.Zero)
            {
                StopZoomAnimation();
                _zoomTransform.ScaleX = newScale;
                _zoomTransform.ScaleY = newScale;
                _panTransform.X = targetPanX;
                _panTransform.Y = targetPanY;
                _currentZoom = newScale;
                ZoomCompleted?.Invoke(_currentZoom);
                return Task.CompletedTask;
            }

            var animTime = duration.Value;
            var animEasing = easing ?? new CubicEase { EasingMode = EasingMode.EaseInOut };

            // An earlier animation's awaiter is released here; its animations are replaced by the
            // BeginAnimation calls below, and its Completed handler finds itself no longer
            // current.
            _zoomCompletionSource?.TrySetResult();
            // With RunContinuationsAsynchronously, code awaiting the task is not run inline inside
            // TrySetResult or the animation's Completed handler.
            var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _zoomCompletionSource = completionSource;

            // Each animation starts from the current value, which may be mid-animation, so a new
            // jump continues smoothly. FillBehavior.Stop lets the property fall back to its base
            // value when the animation ends, so the handler below writes the final values as base
            // values.
            var zoomAnimX = new DoubleAnimation
            {
                From = _zoomTransform.ScaleX,
                To = newScale,
                Duration = animTime,
                EasingFunction = animEasing,
                FillBehavior = FillBehavior.Stop
            };

            var zoomAnimY = new DoubleAnimation
            {
                From = _zoomTransform.ScaleY,
                To = newScale,
                Duration = animTime,
                EasingFunction = animEasing,
                FillBehavior = FillBehavior.Stop
            };

            var panAnimX = new DoubleAnimation
            {
                From = _panTransform.X,
                To = targetPanX,
                Duration = animTime,
                EasingFunction = animEasing,
                FillBehavior = FillBehavior.Stop
            };

            var panAnimY = new DoubleAnimation
            {
                From = _panTransform.Y,
                To = targetPanY,
                Duration = animTime,
                EasingFunction = animEasing,
                FillBehavior = FillBehavior.Stop
            };

            // 动画完成后提交最终状态并清除动画层，避免动画值在下一次交互时冲突
            panAnimY.Completed += (_, __) =>
            {
                // A stopped or superseded animation only releases its own awaiter; TrySetResult
                // does nothing if that was already done.
                if (_zoomCompletionSource != completionSource)
                {
                    completionSource.TrySetResult();
                    return;
                }

                // The animation layers are cleared before the base values are written, so later
                // manual zooms and pans change what is shown.
                _zoomTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                _zoomTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                _panTransform.BeginAnimation(TranslateTransform.XProperty, null);
                _panTransform.BeginAnimation(TranslateTransform.YProperty, null);

                _zoomTransform.ScaleX = newScale;
                _zoomTransform.ScaleY = newScale;
                _panTransform.X = targetPanX;
                _panTransform.Y = targetPanY;
                _currentZoom = newScale;
                ZoomCompleted?.Invoke(_currentZoom);
                completionSource.TrySetResult();
                _zoomCompletionSource = null;
            };

            // All four animations share one duration and start together, so the single Completed
            // handler on panAnimY marks the end of the whole jump.
            _zoomTransform.BeginAnimation(ScaleTransform.ScaleXProperty, zoomAnimX);
            _zoomTransform.BeginAnimation(ScaleTransform.ScaleYProperty, zoomAnimY);
            _panTransform.BeginAnimation(TranslateTransform.XProperty, panAnimX);
            _panTransform.BeginAnimation(TranslateTransform.YProperty, panAnimY);
            
            // The task completes when the animation finishes or is stopped or superseded;
            // ZoomCompleted is raised only on a normal finish.
            return completionSource.Task;
        }
    }
}
