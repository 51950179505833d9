/*
 * Shows a before/after comparison inside ImageHost. The left image (ImageSource, kept in
 * _original) is clipped at a vertical divider. To the right of the divider, either SecondImage or
 * RightMask is shown. Both images are fitted uniformly into the host, zoomed around a shared pivot
 * and shifted by one shared pan offset. Mouse input either drags the divider, when the press lands
 * within DividerHitTestWidth of it, or pans; the wheel changes _zoomFactor. Each change updates
 * the shared fields (_cutXScreen, _zoomFactor, the pivots, _panX/_panY) and then calls
 * ApplyVisuals, which recomputes the whole layout from them. ImageCropped is raised when a divider
 * drag ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls
{
    public partial class ImageCropControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// In this class ImagePath is read only by OnLoadClick, and it has no change callback, so
        /// setting it loads nothing by itself.
        /// </summary>
        public static readonly DependencyProperty ImagePathProperty =
            DependencyProperty.Register(
                nameof(ImagePath),
                typeof(string),
                typeof(ImageCropControl),
                new PropertyMetadata(null));

        /// <summary>
        /// Every new value is copied into _original and OriginalImage, and after layout the divider
        /// is re-centred; zoom and pan are left as they were.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register(
                nameof(ImageSource),
                typeof(BitmapSource),
                typeof(ImageCropControl),
                new PropertyMetadata(null, OnImageSourceChanged));

        /// <summary>
        /// When this is null, ApplyVisuals shows RightMask over the part of the left image right of
        /// the divider instead of drawing a second image.
        /// </summary>
        public static readonly DependencyProperty SecondImageProperty =
            DependencyProperty.Register(
                nameof(SecondImage),
                typeof(BitmapSource),
                typeof(ImageCropControl),
                new PropertyMetadata(null, OnSecondImageChanged));

        /// <summary>
        /// A read-only key means only the private setter can change OriginalImage; its callback
        /// re-runs ApplyVisuals.
        /// </summary>
        private static readonly DependencyPropertyKey OriginalImagePropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(OriginalImage),
                typeof(BitmapSource),
                typeof(ImageCropControl),
                new PropertyMetadata(null, OnOriginalChanged));

        /// <summary>
        /// Public identifier of the read-only property, used for reading and binding without being
        /// able to set it.
        /// </summary>
        public static readonly DependencyProperty OriginalImageProperty = OriginalImagePropertyKey.DependencyProperty;

        /// <summary>
        /// Nhãn phía trái và phía phải vạch.
        /// </summary>
        public static readonly DependencyProperty LeftLabelTextProperty =
            DependencyProperty.Register(nameof(LeftLabelText), typeof(string), typeof(ImageCropControl),
                new PropertyMetadata(null, OnLabelTextChanged));

        /// <summary>
        /// Both label properties share one callback that only re-runs layout; the text values are
        /// not read in this class.
        /// </summary>
        public static readonly DependencyProperty RightLabelTextProperty =
            DependencyProperty.Register(nameof(RightLabelText), typeof(string), typeof(ImageCropControl),
                new PropertyMetadata(null, OnLabelTextChanged));

        public ImageCropControl()
        {
            InitializeComponent();
        }

        public string ImagePath
        {
            get { return (string)GetValue(ImagePathProperty); }
            set { SetValue(ImagePathProperty, value); }
        }

        public BitmapSource ImageSource
        {
            get { return (BitmapSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        public BitmapSource SecondImage
        {
            get { return (BitmapSource)GetValue(SecondImageProperty); }
            set { SetValue(SecondImageProperty, value); }
        }

        public BitmapSource OriginalImage
        {
            get { return (BitmapSource)GetValue(OriginalImageProperty); }
            private set { SetValue(OriginalImagePropertyKey, value); }
        }

        public string LeftLabelText
        {
            get { return (string)GetValue(LeftLabelTextProperty); }
            set { SetValue(LeftLabelTextProperty, value); }
        }

        public string RightLabelText
        {
            get { return (string)GetValue(RightLabelTextProperty); }
            set { SetValue(RightLabelTextProperty, value); }
        }

        /// <summary>
        /// Label text changes can alter the labels' widths, which ApplyVisuals uses to place them
        /// beside the divider.
        /// </summary>
        private static void OnLabelTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ImageCropControl)d).ApplyVisuals();
        }

        /// <summary>
        /// Left image used for every layout step; while it is null, ApplyVisuals does nothing and
        /// mouse-down is ignored.
        /// </summary>
        private BitmapSource _original;      // Source ảnh
        /// <summary>
        /// Divider X in ImageHost coordinates, independent of zoom and pan; the drag paths keep it
        /// within 0..ActualWidth, and image-local positions are found by subtracting the image
        /// offsets from it.
        /// </summary>
        private double _cutXScreen;          // Vị trí vạch tính bằng toạ độ màn hình (đồng nhất với FillX)

        /// <summary>
        /// True from a mouse-down on the divider until the matching mouse-up.
        /// </summary>
        private bool _isHostDragging;
        /// <summary>
        /// Records whether this control took the mouse capture, so ReleaseCapture only releases a
        /// capture it set.
        /// </summary>
        private bool _mouseCaptured;

        /// <summary>
        /// Vertical zoom pivot, taken from the mouse Y at the first zoom-in and kept until zoom
        /// returns to 1 or ResetView runs.
        /// </summary>
        private double _zoomPivotY;
        private bool _hasZoomPivotY;

        /// <summary>
        /// Each wheel notch multiplies or divides by 1.2; eleven notches in give about 7.43 and the
        /// twelfth is clamped to 8.
        /// </summary>
        private const double MinZoom = 1.0;
        private const double MaxZoom = 8.0;
        private const double ZoomStep = 1.2;

        // pan
        private bool _isPanning;
        /// <summary>
        /// Last mouse position seen while panning, so each move adds only the change since the
        /// previous move.
        /// </summary>
        private Point _panLastPoint;
        /// <summary>
        /// Extra offset added after zoom to both images; ApplyVisuals clamps it through
        /// ClampPanToCommonLimits before use.
        /// </summary>
        private double _panX;
        private double _panY;

        /// <summary>
        /// Horizontal zoom pivot, reset to the divider position on every zoom step but not changed
        /// by dragging the divider.
        /// </summary>
        private double _zoomPivotX;
        private bool _hasZoomPivotX;

        /// <summary>
        /// Half-width of the divider hit zone: a point counts as on the divider when |x -
        /// _cutXScreen| &lt;= 10, a 20 px band.
        /// </summary>
        private const double DividerHitTestWidth = 10.0;

        /// <summary>
        /// Raised when a divider drag finishes, from mouse-up on the host or from CutThumb's
        /// DragCompleted, not on each move.
        /// </summary>
        public event EventHandler ImageCropped;

        // zoom
        private double _zoomFactor = 1.0;        // 1.0 = không zoom, >1 = zoom in

        /// <summary>
        /// Zooms so that the image point under the divider stays under it. Example: base offset
        /// 100, base width 400, no pivot yet, divider at 300, pan 0 and zoom 1 give pivot 300, old
        /// offset 100 and local point 200. At zoom 1.2 the pivot is 300, the new offset is 300 +
        /// 1.2 * (100 - 300) = 60, and the pan is 300 - 60 - 1.2 * 200 = 0, so image point 200
        /// lands at 60 + 240 = 300 again.
        /// </summary>
        private void OnHostMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Zoom needs at least one image to measure, either the left or the second one.
            if (_original == null && SecondImage == null)
                return;

            if (ImageHost == null)
                return;

            // Vị trí chuột trong ImageHost (toạ độ màn hình)
            var mouseScreen = e.GetPosition(ImageHost);

            // Lấy layout gốc (chưa zoom)
            double baseOffsetX, baseWidth;
            // Uses the unzoomed fit of _original, or of SecondImage when there is no left image,
            // as the zoom reference.
            if (!TryGetBaseLayoutForZoomAnchor(out baseOffsetX, out baseWidth))
                return;

            double oldZoom = _zoomFactor;

            // Anchor zoom theo vạch để không bị lệch trục khi zoom nhiều lần.
            double pivotX = _hasZoomPivotX ? _zoomPivotX : (baseOffsetX + baseWidth / 2.0);
            // The old offset must use the pivot in effect before this step, because the pivot is
            // moved to the divider below.
            double oldZoomOffsetX = ComputeZoomOffsetX(_zoomFactor, baseOffsetX, pivotX);

            // Convert vạch (screen) sang toạ độ "local logic" trước khi zoom
            double localAtCut = (_cutXScreen - (oldZoomOffsetX + _panX)) / _zoomFactor;
            // A divider outside the image is anchored at the nearest image edge, local 0 or
            // baseWidth.
            localAtCut = Clamp(localAtCut, 0.0, baseWidth);

            // Zoom in / out
            if (e.Delta > 0)
                _zoomFactor *= ZoomStep;
            else
                _zoomFactor /= ZoomStep;

            // Keeps the factor within 1..8 after the multiply or divide.
            _zoomFactor = Clamp(_zoomFactor, MinZoom, MaxZoom);

            // The tolerance absorbs floating error from repeated * 1.2 and / 1.2. Reaching 1 drops
            // both pivots and the pan, so the plain fitted layout returns.
            if (_zoomFactor <= MinZoom + 0.0001)
            {
                // Thoát zoom hoàn toàn, về dạng "fit" cũ
                _zoomFactor = MinZoom;
                _hasZoomPivotX = false;
                _hasZoomPivotY = false;
                _panX = 0;
                _panY = 0;

                ApplyVisuals();
                e.Handled = true;
                return;
            }

            // Sau khi zoom, lấy pivot mới: tâm vạch hiện tại (KHÔNG đổi khi drag).
            _zoomPivotX = _cutXScreen;
            // The horizontal pivot follows the divider at each zoom step.
            _hasZoomPivotX = true;
            // The vertical pivot is set only once, at the first zoom step after a reset.
            if (!_hasZoomPivotY)
            {
                // Pivot theo vị trí chuột khi bắt đầu zoom.
                _zoomPivotY = mouseScreen.Y;
                _hasZoomPivotY = true;
            }

            // Tính lại toạ độ Zoom của vạch dưới pivot mới
            var newZoomOffsetX = ComputeZoomOffsetX(_zoomFactor, baseOffsetX, _zoomPivotX);

            // Đưa vạch đúng giữ anchor pivot.
            _panX = _cutXScreen - newZoomOffsetX - _zoomFactor * localAtCut;

            // At the 8x limit the factor does not change, so the method returns without a redraw
            // and leaves the wheel event unhandled; the pivot and pan set above are kept and used
            // at the next redraw.
            if (Math.Abs(_zoomFactor - oldZoom) < 0.001)
                return;

            ApplyVisuals();
            e.Handled = true;
        }

        /// <summary>
        /// Returns the unzoomed horizontal fit (left offset and width) of the reference image, or
        /// false when there is no image or the host has no size yet.
        /// </summary>
        private bool TryGetBaseLayoutForZoomAnchor(out double baseOffsetX, out double baseWidth)
        {
            baseOffsetX = 0;
            baseWidth = 0;

            var refBmp = _original ?? SecondImage;
            if (refBmp == null || ImageHost == null)
                return false;

            double scale, displayW, displayH, offsetX, offsetY;
            if (!ComputeUniformLayout(refBmp, out scale, out displayW, out displayH, out offsetX, out offsetY))
                return false;

            // Giá trị không zoom: offsetX trên canvas và displayW
            baseOffsetX = offsetX;
            baseWidth = displayW;

            return true;
        }

        /// <summary>
        /// Scales a left edge about pivotX, which stays fixed; e.g. zoom 2, edge 100, pivot 300
        /// gives 300 + 2 * (-200) = -100.
        /// </summary>
        private static double ComputeZoomOffsetX(double zoom, double baseOffsetX, double pivotX)
        {
            return pivotX + zoom * (baseOffsetX - pivotX);
        }



        /// <summary>
        /// Loads the file at ImagePath into ImageSource. OnLoad caching reads the whole file during
        /// EndInit, and IgnoreImageCache forces a fresh read of a path loaded before. Freeze makes
        /// the bitmap immutable. Any failure, such as a relative path rejected by the absolute Uri
        /// or an unreadable image, is swallowed and leaves ImageSource unchanged.
        /// </summary>
        private void OnLoadClick(object sender, RoutedEventArgs e)
        {
            // An empty or missing path returns silently, with no error shown.
            if (string.IsNullOrWhiteSpace(ImagePath))
                return;

            if (!System.IO.File.Exists(ImagePath))
                return;

            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad; // nhả file sau khi load
                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;

                bi.UriSource = new Uri(ImagePath, UriKind.Absolute);
                bi.EndInit();
                bi.Freeze();

                // Setting the property runs OnImageSourceChanged, which updates _original and the
                // layout.
                ImageSource = bi;   // vẫn set dep prop để bind vào control
            }
            catch
            {
            }
        }

        private static void OnImageSourceTextChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ctl = (ImageCropControl)d;
            var bmp = e.NewValue as BitmapSource;
            ctl._original = bmp;
            ctl.OriginalImage = bmp;

            ctl.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (ctl.ImageHost != null && ctl.ImageHost.ActualWidth > 0)
                {
                    ctl._cutXScreen = Math.Round(ctl.ImageHost.ActualWidth / 2.0);
                    ctl.ApplyVisuals();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// _original is set before OriginalImage because OriginalImage's callback runs
        /// ApplyVisuals, which reads _original. Re-centring is queued at Loaded priority so
        /// ImageHost.ActualWidth reflects layout; if the width is still 0 then, the divider keeps
        /// its old position. For example, width 801 gives Math.Round(400.5) = 400, since midpoints
        /// round to even.
        /// </summary>
        private static void OnImageSourceChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ctl = (ImageCropControl)d;
            var bmp = e.NewValue as BitmapSource;
            ctl._original = bmp;
            ctl.OriginalImage = bmp;

            ctl.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (ctl.ImageHost != null && ctl.ImageHost.ActualWidth > 0)
                {
                    ctl._cutXScreen = Math.Round(ctl.ImageHost.ActualWidth / 2.0);
                    ctl.ApplyVisuals();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Redraws at once, then re-centres the divider after layout, as for the left image.
        /// </summary>
        private static void OnSecondImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctl = (ImageCropControl)d;
            ctl.ApplyVisuals();
            ctl.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (ctl.ImageHost != null && ctl.ImageHost.ActualWidth > 0)
                {
                    ctl._cutXScreen = Math.Round(ctl.ImageHost.ActualWidth / 2.0);
                    ctl.ApplyVisuals();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Redraws whenever the read-only mirror of the left image changes.
        /// </summary>
        private static void OnOriginalChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ctl = (ImageCropControl)d;
            ctl.ApplyVisuals();
        }

        /// <summary>
        /// After a resize the divider is pulled back inside the new width. A divider sitting at 0
        /// is then placed by InitCutPositionIfPossible before redrawing.
        /// </summary>
        private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Host thu nhỏ/phóng to -> giữ vạch trong vùng hiển thị và vẽ lại nét.
            _cutXScreen = Clamp(_cutXScreen, 0, ImageHost.ActualWidth);
            InitCutPositionIfPossible();
            ApplyVisuals();
        }

        /// <summary>
        /// Public reset to zoom 1, no pivots, no pan and a centred divider; it does nothing while
        /// the host has no width.
        /// </summary>
        public void ResetView()
        {
            if (ImageHost == null || ImageHost.ActualWidth <= 0)
                return;
            _zoomFactor = 1.0;
            _hasZoomPivotX = false;
            _hasZoomPivotY = false;
            _panX = 0;
            _panY = 0;
            _cutXScreen = Math.Round(ImageHost.ActualWidth / 2.0);
            ApplyVisuals();
        }

        /// <summary>
        /// Sets the divider only while it is at 0 or less, placing it at the right edge of the
        /// fitted left image. Example: host 800x400 and image 1000x1000 give scale 0.4, width 400,
        /// offset 200 and divider 600, so the left image shows in full.
        /// </summary>
        private void InitCutPositionIfPossible()
        {
            if (_original == null) return;
            if (ImageHost == null) return;

            double actualW = ImageHost.ActualWidth;
            double actualH = ImageHost.ActualHeight;
            if (actualW <= 0 || actualH <= 0) return;

            // Chỉ khởi tạo ban đầu, sau đó user kéo Thumb
            if (_cutXScreen <= 0 &&
                ComputeUniformLayout(_original,
                    out double scale, out double displayW, out double displayH,
                    out double offsetX, out double offsetY))
            {
                // Vạch ở mép phải ảnh hiển thị (toạ độ màn hình)
                _cutXScreen = offsetX + displayW;
            }
        }


        /// <summary>
        /// A press on the divider starts a captured divider drag and leaves the event unhandled;
        /// any other press starts a pan and marks it handled. Both need a left image.
        /// </summary>
        private void OnHostMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_original == null || ImageHost == null)
                return;

            var pos = e.GetPosition(ImageHost);
            UpdateHostCursor(pos);

            // Nhấn đúng vùng vạch => kéo vạch.
            if (IsOverDivider(pos))
            {
                _isHostDragging = true;
                if (!_mouseCaptured)
                {
                    Mouse.Capture(ImageHost);
                    _mouseCaptured = true;
                }
                // The divider jumps to the pointer at once, which can be up to 10 px from its old
                // position.
                UpdateCutFromPoint(pos, fireFinalEvent: false);
                return;
            }

            // Nhấn ngoài vạch => pan ảnh.
            StartPan(pos);
            e.Handled = true;
        }

        /// <summary>
        /// Moves go to the divider drag first, then to panning; with neither active they only
        /// update the cursor.
        /// </summary>
        private void OnHostMouseMove(object sender, MouseEventArgs e)
        {
            if (ImageHost == null)
                return;

            var pos = e.GetPosition(ImageHost);

            if (_isHostDragging && _original != null)
            {
                UpdateCutFromPoint(pos, fireFinalEvent: false);
                return;
            }

            if (_isPanning)
            {
                UpdatePan(pos);
                return;
            }

            UpdateHostCursor(pos);
        }

        /// <summary>
        /// Every path ends by releasing any capture this control holds. The drag path sends one
        /// last update with fireFinalEvent so ImageCropped is raised.
        /// </summary>
        private void OnHostMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ImageHost == null)
            {
                ReleaseCapture();
                return;
            }

            var pos = e.GetPosition(ImageHost);

            if (_isHostDragging && _original != null)
            {
                _isHostDragging = false;
                UpdateCutFromPoint(pos, fireFinalEvent: true);
                ReleaseCapture();
                return;
            }

            if (_isPanning)
            {
                StopPan();
                ReleaseCapture();
                UpdateHostCursor(pos);
                return;
            }

            ReleaseCapture();
        }

        /// <summary>
        /// Only releases a capture this control took itself, so a repeated call is harmless.
        /// </summary>
        private void ReleaseCapture()
        {
            if (!_mouseCaptured)
                return;

            Mouse.Capture(null);
            _mouseCaptured = false;
        }

        /// <summary>
        /// Clamps the pointer X to the host and redraws. Moves under 0.1 px are skipped unless this
        /// is the final call, so the final call always redraws and raises ImageCropped.
        /// </summary>
        private void UpdateCutFromPoint(Point p, bool fireFinalEvent)
        {
            double actualWidth = ImageHost.ActualWidth;
            if (actualWidth <= 0)
                return;

            // Toạ độ màn hình cho vạch
            double newCutXScreen = Clamp(p.X, 0, actualWidth);

            if (Math.Abs(newCutXScreen - _cutXScreen) < 0.1 && !fireFinalEvent)
                return;

            _cutXScreen = newCutXScreen;
            // Không đổi pivot khi kéo vạch.

            ApplyVisuals();

            if (fireFinalEvent)
            {
                ImageCropped?.Invoke(this, EventArgs.Empty);
            }
        }

        private void UpdateZoomPivotXAfterCutChange(double newCutXScreen)
        {
            // Nếu chưa có zoom pivot hoặc zoom factor ~ 1 thì khỏi
            if (!_hasZoomPivotX)
                return;

            if (_zoomFactor <= MinZoom + 0.0001)
                return;

            if (PART_Image == null)
                return;

            _zoomPivotX = newCutXScreen;
        }

        private void CutThumb_OnDragStarted(object sender, DragStartedEventArgs e)
        {
        }

        /// <summary>
        /// A completed thumb drag reports the crop, just as the host's mouse-up does.
        /// </summary>
        private void CutThumb_OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            ImageCropped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Works from the thumb's current Canvas.Left, which ApplyVisuals sets to round(cut -
        /// Width/2). For example, divider 300 and width 10 give left 295; a change of +12 gives
        /// centre 307 + 5 = 312.
        /// </summary>
        private void CutThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            var actualWidth = ImageHost.ActualWidth;
            if (actualWidth <= 0)
                return;

            // Lấy bên trái hiện tại + dịch chuyển theo drag
            double currentLeft = Canvas.GetLeft(CutThumb);
            double newLeft = currentLeft + e.HorizontalChange;

            // Tâm đường nhấn trong toạ độ màn hình
            double newCutXScreen = newLeft + CutThumb.Width / 2.0;

            // Clamp trong ImageHost
            newCutXScreen = Clamp(newCutXScreen, 0, actualWidth);

            // Changes under 0.1 px are ignored, to avoid redraws that would not move anything.
            if (Math.Abs(newCutXScreen - _cutXScreen) < 0.1)
                return;

            _cutXScreen = newCutXScreen;
            // Không đổi pivot khi kéo vạch.

            ApplyVisuals();
        }

        /// <summary>
        /// Rebuilds every visual from the shared state: the fitted layout, then zoom, then pan
        /// clamping, then image positions, clip rects, mask, thumb and labels. It does nothing
        /// unless _original and every named part exist.
        /// </summary>
        private void ApplyVisuals()
        {
            if (_original == null || PART_Image == null || ImageHost == null ||
                ImageClipRect == null || CutThumb == null || RightMask == null)
                return;

            // Layout ảnh gốc (không zoom)
            if (!ComputeUniformLayout(_original, out _,
                    out double leftBaseWidth, out double leftBaseHeight,
                    out double leftBaseOffsetX, out double leftBaseOffsetY))
                return;

            // Layout theo zoom của ảnh gốc
            ApplyZoomToLayout(
                leftBaseWidth, leftBaseHeight,
                leftBaseOffsetX, leftBaseOffsetY,
                out double leftDisplayW, out double leftDisplayH,
                out double leftZoomOffsetX, out double leftZoomOffsetY);

            // The second image is drawn only when it and both of its template parts are present.
            bool hasSecond = (SecondImage != null && PART_ImageRight != null && RightImageClipRect != null);

            double rightDisplayW = 0;
            double rightDisplayH = 0;
            double rightZoomOffsetX = 0;
            double rightZoomOffsetY = 0;
            bool canComputeRightLayout = false;

            // The right image uses the same zoom factor and pivots as the left, but its own fitted
            // size, which differs when the aspect ratios differ.
            if (hasSecond &&
                ComputeUniformLayout(SecondImage, out _,
                    out double rightBaseWidth, out double rightBaseHeight,
                    out double rightBaseOffsetX, out double rightBaseOffsetY))
            {
                ApplyZoomToLayout(
                    rightBaseWidth, rightBaseHeight,
                    rightBaseOffsetX, rightBaseOffsetY,
                    out rightDisplayW, out rightDisplayH,
                    out rightZoomOffsetX, out rightZoomOffsetY);
                canComputeRightLayout = true;
            }

            // Pan must be clamped before the final offsets below use _panX and _panY.
            ClampPanToCommonLimits(
                leftDisplayW, leftDisplayH, leftZoomOffsetX, leftZoomOffsetY,
                canComputeRightLayout,
                rightDisplayW, rightDisplayH, rightZoomOffsetX, rightZoomOffsetY);

            // The final left image position is the zoomed offset plus the clamped pan.
            double finalOffsetX = leftZoomOffsetX + _panX;
            double finalOffsetY = leftZoomOffsetY + _panY;

            // Đặt kích thước ảnh trái theo zoom
            PART_Image.Width = leftDisplayW;
            PART_Image.Height = leftDisplayH;

            // Vị trí ảnh trái (sau zoom + pan)
            Canvas.SetLeft(PART_Image, finalOffsetX);
            Canvas.SetTop(PART_Image, finalOffsetY);

            // Điểm nhấn trong toạ độ ảnh trái (theo hệ màn hình)
            double cutXScreenLocal =
                Clamp(_cutXScreen - finalOffsetX, 0, leftDisplayW);

            // Clip ảnh trái tới điểm nhấn
            ImageClipRect.Rect = new Rect(0, 0, cutXScreenLocal, leftDisplayH);

            // Ảnh phải zoom/pan cùng cơ chế ảnh trái.
            double thumbOffsetY = finalOffsetY;
            // By default the thumb spans the left image vertically.
            double thumbHeight = leftDisplayH;
            // The clip keeps only the part of the right image right of the divider. Example: image
            // left at 100, width 400, divider 300 give visW 200 and a rect from x 200 with width
            // 200, which shows screen 300..500. With the divider left of the image the whole image
            // shows; with it right of the image, none does.
            if (canComputeRightLayout && PART_ImageRight != null && RightImageClipRect != null)
            {
                double rightOffsetX = rightZoomOffsetX + _panX;
                double rightOffsetY = rightZoomOffsetY + _panY;

                PART_ImageRight.Width = rightDisplayW;
                PART_ImageRight.Height = rightDisplayH;

                Canvas.SetLeft(PART_ImageRight, rightOffsetX);
                Canvas.SetTop(PART_ImageRight, rightOffsetY);

                double cutXScreenRight = _cutXScreen - rightOffsetX;
                double visW = Math.Max(0, cutXScreenRight);
                double hideW = Math.Max(0, rightDisplayW - visW);
                RightImageClipRect.Rect = new Rect(visW, 0, hideW, rightDisplayH);

                // With two images the thumb starts at the higher top and takes the taller height.
                thumbOffsetY = Math.Min(finalOffsetY, rightOffsetY);
                thumbHeight = Math.Max(leftDisplayH, rightDisplayH);
                RightMask.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Without a second image, the mask covers the left image from the divider to its
                // right edge.
                ShowRightMask(finalOffsetX, leftDisplayW, finalOffsetY, leftDisplayH, _cutXScreen);
            }

            // Thumb vẫn nằm ở toạ độ màn hình (D-bar),
            // cắt trên chính trục giữa vùng hiển thị ảnh (trong ImageHost)
            CutThumb.Height = Math.Round(thumbHeight);
            // Rounding places the thumb on whole pixels.
            Canvas.SetTop(CutThumb, Math.Round(thumbOffsetY));

            // Căn Thumb lên trước vạch
            Canvas.SetLeft(CutThumb, Math.Round(_cutXScreen - CutThumb.Width / 2.0));

            // Nhãn Trước/Sau: đặt sang hai bên vạch — cách vạch 8px, nằm trên ảnh.
            double hostWidth = ImageHost.ActualWidth;

            // Y: sát trên cùng ImageHost + margin nhỏ.
            const double LabelTopMargin = 6.0;
            const double LabelGap = 8.0;

            // LabelA sits left of the divider and LabelB right of it, each 8 px away and clamped
            // inside the host. Until a label has been measured, 40 px is assumed. Example: divider
            // 300 and wA 60 give left 232; divider 30 gives -38, clamped to 0, so the label then
            // overlaps the divider.
            if (LabelA != null && LabelB != null)
            {
                // Luôn hiển thị cả hai nhãn.
                bool showLabelLeft = true;
                bool showLabelRight = true;

                LabelA.Visibility = showLabelLeft ? Visibility.Visible : Visibility.Collapsed;
                LabelB.Visibility = showLabelRight ? Visibility.Visible : Visibility.Collapsed;

                if (showLabelLeft)
                {
                    double wA = LabelA.ActualWidth > 0 ? LabelA.ActualWidth : 40;
                    double leftPosA = _cutXScreen - LabelGap - wA;
                    leftPosA = Clamp(leftPosA, 0, Math.Max(0, hostWidth - wA));

                    Canvas.SetTop(LabelA, LabelTopMargin);
                    Canvas.SetLeft(LabelA, Math.Round(leftPosA));
                }

                if (showLabelRight)
                {
                    double wB = LabelB.ActualWidth > 0 ? LabelB.ActualWidth : 40;
                    double leftPosB = _cutXScreen + LabelGap;
                    leftPosB = Clamp(leftPosB, 0, Math.Max(0, hostWidth - wB));

                    Canvas.SetTop(LabelB, LabelTopMargin);
                    Canvas.SetLeft(LabelB, Math.Round(leftPosB));
                }
            }
        }

        // ---- Helpers ----

        private static double Clamp(double v, double min, double max)
        {
            // min is tested first, so if min exceeds max a value below min returns min and any
            // other value returns max.
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        /// <summary>
        /// Covers the left image from the divider to the image's right edge; e.g. offset 100, width
        /// 400, divider 300 give a 200 px mask at x 300, and a divider past the edge gives width 0.
        /// </summary>
        private void ShowRightMask(double offsetXL, double displayWL, double offsetYL, double displayHL,
            double cutXScreen)
        {
            RightMask.Visibility = Visibility.Visible;
            double rightWidth = Math.Max(0, offsetXL + displayWL - cutXScreen);
            RightMask.Height = Math.Round(displayHL);
            RightMask.Width = Math.Round(rightWidth);
            Canvas.SetTop(RightMask, Math.Round(offsetYL));
            Canvas.SetLeft(RightMask, Math.Round(cutXScreen));
        }
        /// <summary>
        /// Tính layout giống Uniform (giữ T lệ khung + ảnh + hiển thị trọn + căn giữa).
        /// </summary>
        private bool ComputeUniformLayout(
            BitmapSource bmp,
            out double scale,
            out double displayW,
            out double displayH,
            out double offsetX,
            out double offsetY)
        {
            // All outputs start at 0, so a false return leaves them zeroed.
            scale = displayW = displayH = offsetX = offsetY = 0;

            if (bmp == null || ImageHost == null)
                return false;

            double actualW = ImageHost.ActualWidth;
            double actualH = ImageHost.ActualHeight;
            if (actualW <= 0 || actualH <= 0)
                return false;

            // Pixel sizes are used, not DIP sizes. Example: host 800x400 and image 1600x400 give
            // scale min(0.5, 1) = 0.5, display 800x200 and offsets 0 and 100.
            double imgW = bmp.PixelWidth;
            double imgH = bmp.PixelHeight;

            if (imgW <= 0 || imgH <= 0)
                return false;

            // Uniform = giống Image.Uniform
            scale = Math.Min(actualW / imgW, actualH / imgH);

            displayW = imgW * scale;
            displayH = imgH * scale;

            // Max keeps the centring offsets from dropping below 0.
            offsetX = Math.Max(0, (actualW - displayW) / 2.0);
            offsetY = Math.Max(0, (actualH - displayH) / 2.0);

            return true;
        }

        /// <summary>
        /// Scales the fitted rectangle about the pivots, or about its own centre when no pivot is
        /// set. The X formula matches ComputeZoomOffsetX, so the wheel handler and the redraw agree
        /// on positions.
        /// </summary>
        private void ApplyZoomToLayout(
            double baseWidth,
            double baseHeight,
            double baseOffsetX,
            double baseOffsetY,
            out double zoomWidth,
            out double zoomHeight,
            out double zoomOffsetX,
            out double zoomOffsetY)
        {
            double zoom = _zoomFactor;
            double anchorX = _hasZoomPivotX ? _zoomPivotX : (baseOffsetX + baseWidth / 2.0);
            double anchorY = _hasZoomPivotY ? _zoomPivotY : (baseOffsetY + baseHeight / 2.0);

            // Zoom theo pivot thay vì zoom gốc.
            zoomWidth = baseWidth * zoom;
            zoomHeight = baseHeight * zoom;
            zoomOffsetX = anchorX + zoom * (baseOffsetX - anchorX);
            zoomOffsetY = anchorY + zoom * (baseOffsetY - anchorY);
        }

        /// <summary>
        /// Tests only X, so any height along the divider counts as a hit.
        /// </summary>
        private bool IsOverDivider(Point p)
        {
            return Math.Abs(p.X - _cutXScreen) <= DividerHitTestWidth;
        }

        /// <summary>
        /// Shows a resize cursor over the divider and a pan cursor elsewhere, matching what a press
        /// at that point would do.
        /// </summary>
        private void UpdateHostCursor(Point p)
        {
            if (ImageHost == null)
                return;

            ImageHost.Cursor = IsOverDivider(p) ? Cursors.SizeWE : Cursors.ScrollAll;
        }

        /// <summary>
        /// Records the start point and captures the mouse so moves outside the host still pan.
        /// </summary>
        private void StartPan(Point p)
        {
            _isPanning = true;
            _panLastPoint = p;
            if (!_mouseCaptured)
            {
                Mouse.Capture(ImageHost);
                _mouseCaptured = true;
            }
        }

        /// <summary>
        /// Adds only the change since the last move; ApplyVisuals then clamps the pan, so movement
        /// past a limit is dropped rather than stored.
        /// </summary>
        private void UpdatePan(Point p)
        {
            var delta = p - _panLastPoint;
            _panLastPoint = p;

            _panX += delta.X;
            _panY += delta.Y;

            ApplyVisuals();
        }

        private void StopPan()
        {
            _isPanning = false;
        }

        /// <summary>
        /// Returns the allowed pan range. A total X offset (zoom offset plus pan) is kept in [host
        /// - width, 0] when the image is wider than the host, so no gap shows, and in [0, host -
        /// width] when it is narrower, so it stays inside. Example: host 800, width 960, zoom
        /// offset -80 give totals [-160, 0] and pans [-80, 80]. Y works the same way.
        /// </summary>
        private bool TryGetPanLimits(
            double displayW,
            double displayH,
            double zoomOffsetX,
            double zoomOffsetY,
            out double minPanX,
            out double maxPanX,
            out double minPanY,
            out double maxPanY)
        {
            minPanX = maxPanX = minPanY = maxPanY = 0;

            if (ImageHost == null)
                return false;

            double host = ImageHost.ActualWidth;
            double hostH = ImageHost.ActualHeight;
            if (host <= 0 || hostH <= 0)
                return false;

            double displayHeight = displayH;

            // Theo trục X:
            // - nếu ảnh rộng hơn khung => cho phép kéo ảnh sang trái/phải
            // - nếu ảnh nhỏ hơn khung => giữ ảnh nằm trong khung
            double minXWithRatio = displayW >= host
                ? host - displayW
                : 0;
            double maxXWithRatio = displayW >= host
                ? 0
                : host - displayW;

            // Theo trục Y:
            // - nếu ảnh cao hơn khung => cho phép kéo lên/xuống
            // - nếu ảnh thấp hơn khung => giữ ảnh nằm trong khung
            double minYWithRatio = displayHeight >= hostH
                ? hostH - displayHeight
                : 0;
            double maxYWithRatio = displayHeight >= hostH
                ? 0
                : hostH - displayHeight;

            // _panX/_panY là offset áp thêm, tổng offset phải nằm trong giới hạn ảnh.
            minPanX = minXWithRatio - zoomOffsetX;
            maxPanX = maxXWithRatio - zoomOffsetX;
            minPanY = minYWithRatio - zoomOffsetY;
            maxPanY = maxYWithRatio - zoomOffsetY;

            return true;
        }

        /// <summary>
        /// Intersects the left and right pan ranges so one shared pan keeps both images within
        /// bounds. If the left limits cannot be computed, the pan is left unclamped.
        /// </summary>
        private void ClampPanToCommonLimits(
            double leftDisplayW,
            double leftDisplayH,
            double leftZoomOffsetX,
            double leftZoomOffsetY,
            bool hasRight,
            double rightDisplayW,
            double rightDisplayH,
            double rightZoomOffsetX,
            double rightZoomOffsetY)
        {
            if (!TryGetPanLimits(
                    leftDisplayW, leftDisplayH,
                    leftZoomOffsetX, leftZoomOffsetY,
                    out double leftMinPanX, out double leftMaxPanX,
                    out double leftMinPanY, out double leftMaxPanY))
                return;

            double minPanX = leftMinPanX;
            double maxPanX = leftMaxPanX;
            double minPanY = leftMinPanY;
            double maxPanY = leftMaxPanY;

            if (hasRight &&
                TryGetPanLimits(
                    rightDisplayW, rightDisplayH,
                    rightZoomOffsetX, rightZoomOffsetY,
                    out double rightMinPanX, out double rightMaxPanX,
                    out double rightMinPanY, out double rightMaxPanY))
            {
                // Dùng vùng an toàn chung cho cả 2 ảnh
                minPanX = Math.Max(minPanX, rightMinPanX);
                maxPanX = Math.Min(maxPanX, rightMaxPanX);
                minPanY = Math.Max(minPanY, rightMinPanY);
                maxPanY = Math.Min(maxPanY, rightMaxPanY);
            }

            // If the two ranges do not overlap, Clamp's order decides: values below min get min
            // and all others get max.
            _panX = Clamp(_panX, minPanX, maxPanX);
            _panY = Clamp(_panY, minPanY, maxPanY);
        }
    }
}
