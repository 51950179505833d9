using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorbeTo.UserControls.Painter
{
    /// <summary>
    /// Floating toolbar with the drawing controls (tool, draw shape, brush size
    /// and colour). Reports tool changes through <see cref="ToolSelected"/> and
    /// exposes dependency properties for the brush size and colour.
    /// </summary>
    public partial class PainterToolbar : UserControl
    {
        /// <summary>
        /// One-shot delay before the draw-tool popup closes: leaving the selector starts it, and
        /// entering again within 180 ms stops it, so brief pointer exits do not dismiss the popup.
        /// </summary>
        private readonly DispatcherTimer _drawToolPopupCloseTimer;
        /// <summary>
        /// Raised by SelectTool while it sets the toggles' IsChecked, so the Checked handlers below
        /// do not call SelectTool again and fire ToolSelected a second time.
        /// </summary>
        private bool _isUpdatingToolState;
        /// <summary>
        /// Last ink tool chosen, kept while Erase or ArrowText is active so the Draw toggle can
        /// bring it back.
        /// </summary>
        private DrawingTool _selectedDrawingTool = DrawingTool.Draw;

        public event EventHandler<DrawingTool>? ToolSelected;

        /// <summary>
        /// Defaults to 40 and binds two-way; every change refreshes the popup's size text through
        /// UpdateBrushSizeDisplay.
        /// </summary>
        public static readonly DependencyProperty BrushSizeProperty =
            DependencyProperty.Register(
                nameof(BrushSize),
                typeof(double),
                typeof(PainterToolbar),
                new FrameworkPropertyMetadata(40.0,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (dependencyObject, _) => ((PainterToolbar)dependencyObject).UpdateBrushSizeDisplay()));

        public static readonly DependencyProperty BrushColorProperty =
            DependencyProperty.Register(
                nameof(BrushColor),
                typeof(Color),
                typeof(PainterToolbar),
                new FrameworkPropertyMetadata(
                    Colors.Red,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty DisplayScaleProperty =
            DependencyProperty.Register(
                nameof(DisplayScale),
                typeof(double),
                typeof(PainterToolbar),
                new PropertyMetadata(1.0));

        public PainterToolbar()
        {
            InitializeComponent();

            BtnArrowText.Checked += (_, _) =>
            {
                if (!_isUpdatingToolState)
                {
                    SelectTool(DrawingTool.ArrowText);
                }
            };
            // Re-selects the remembered ink tool rather than plain Draw: with Line chosen, then
            // Erase, checking Draw again calls SelectTool(Line).
            BtnDraw.Checked += (_, _) =>
            {
                if (!_isUpdatingToolState)
                {
                    SelectTool(_selectedDrawingTool);
                }
            };
            BtnErase.Checked += (_, _) =>
            {
                if (!_isUpdatingToolState)
                {
                    SelectTool(DrawingTool.Erase);
                }
            };
            // All three toggles share one preview handler that blocks clicks on an already-checked
            // toggle, so one tool always stays checked.
            BtnArrowText.PreviewMouseLeftButtonDown += ToolToggle_PreviewMouseLeftButtonDown;
            BtnDraw.PreviewMouseLeftButtonDown += ToolToggle_PreviewMouseLeftButtonDown;
            BtnErase.PreviewMouseLeftButtonDown += ToolToggle_PreviewMouseLeftButtonDown;
            BrushSizeSlider.ValueChanged += (_, e) =>
            {
                // Value changes raised before the control is loaded are ignored, so slider setup
                // during initialisation does not overwrite BrushSize.
                if (IsLoaded)
                {
                    BrushSize = e.NewValue;
                }
            };
            // Ending a thumb drag closes the size popup. Clicks on the track do not raise this
            // event, so the popup stays open for them.
            BrushSizeSlider.AddHandler(Thumb.DragCompletedEvent,
                new DragCompletedEventHandler((_, _) => BrushSizePopup.IsOpen = false));
            // Created with the control's Dispatcher so Tick runs on the UI thread, where the popup
            // can be changed.
            _drawToolPopupCloseTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(180)
            };
            _drawToolPopupCloseTimer.Tick += (_, _) =>
            {
                // Stopping inside Tick makes the timer fire once per Start.
                _drawToolPopupCloseTimer.Stop();
                DrawToolPopup.IsOpen = false;
            };
            // The property callback does not run for the default value, so the text is set once
            // here: "Size: 40 px".
            UpdateBrushSizeDisplay();
        }

        /// <summary>Brush size in pixels.</summary>
        public double BrushSize
        {
            get => (double)GetValue(BrushSizeProperty);
            set => SetValue(BrushSizeProperty, value);
        }

        /// <summary>Currently armed brush colour.</summary>
        public Color BrushColor
        {
            get => (Color)GetValue(BrushColorProperty);
            set => SetValue(BrushColorProperty, value);
        }

        public double DisplayScale
        {
            get => (double)GetValue(DisplayScaleProperty);
            set => SetValue(DisplayScaleProperty, value);
        }

        /// <summary>
        /// Sets only the slider's range. BrushSize itself is not clamped, so a bound value above
        /// this maximum is kept as it is.
        /// </summary>
        public double MaximumBrushSize
        {
            get => BrushSizeSlider.Maximum;
            set => BrushSizeSlider.Maximum = value;
        }

        /// <summary>
        /// Sets the active <see cref="DrawingTool"/> and updates the toolbar
        /// toggles / draw-tool icon to match. The checked handlers are
        /// suppressed while the toggles are updated so <see cref="ToolSelected"/>
        /// fires only once.
        /// </summary>
        public void SelectTool(DrawingTool tool)
        {
            // Only tools for which IsInkDrawingTool is true are remembered, so Erase and ArrowText
            // leave the Draw toggle's choice unchanged.
            if (tool.IsInkDrawingTool())
            {
                _selectedDrawingTool = tool;
            }

            _isUpdatingToolState = true;
            // Exactly one toggle is left checked for each tool kind these checks cover.
            BtnArrowText.IsChecked = tool == DrawingTool.ArrowText;
            BtnDraw.IsChecked = tool.IsInkDrawingTool();
            BtnErase.IsChecked = tool == DrawingTool.Erase;
            _isUpdatingToolState = false;
            DrawToolPopup.IsOpen = false;
            if (tool.IsInkDrawingTool())
            {
                UpdateDrawToolIcon(tool);
            }

            // Fires on every call, even when the tool is unchanged. The toggles are already
            // updated when subscribers run.
            ToolSelected?.Invoke(this, tool);
        }

        private void ToolToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Swallow clicks that would otherwise un-check an already-selected tool.
            if (sender is ToggleButton { IsChecked: true})
            {
                e.Handled = true;
            }
        }

        private void DrawToolSelector_MouseEnter(object sender, MouseEventArgs e)
        {
            _drawToolPopupCloseTimer.Stop();
            DrawToolPopup.IsOpen = true;
        }

        private void DrawToolSelector_MouseLeave(object sender, MouseEventArgs e)
        {
            // Stop before Start restarts the full 180 ms interval instead of keeping an earlier
            // countdown.
            _drawToolPopupCloseTimer.Stop();
            _drawToolPopupCloseTimer.Start();
        }

        private void BtnBrushSize_Click(object sender, RoutedEventArgs e)
        {
            // The slider only pushes values into BrushSize, so it is synced here in case BrushSize
            // changed through its binding.
            BrushSizeSlider.Value = BrushSize;
            UpdateBrushSizeDisplay();
            BrushSizePopup.IsOpen = true;
        }

        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            // Each colour button carries its colour as a string in Tag. Buttons without one are
            // ignored.
            if (sender is not FrameworkElement { Tag: string colorHex })
            {
                return;
            }

            // ConvertFromString accepts colour names or hex such as "#FF0000", and throws on a
            // string it cannot parse.
            BrushColor = (Color)ColorConverter.ConvertFromString(colorHex);
            BrushSizePopup.IsOpen = false;
        }

        private void BtnFreeDraw_Click(object sender, RoutedEventArgs e) => SelectTool(DrawingTool.Draw);

        private void BtnLineDraw_Click(object sender, RoutedEventArgs e) => SelectTool(DrawingTool.Line);

        private void BtnRectangleDraw_Click(object sender, RoutedEventArgs e) => SelectTool(DrawingTool.Rectangle);

        private void BtnArrowDraw_Click(object sender, RoutedEventArgs e) => SelectTool(DrawingTool.Arrow);

        private void UpdateDrawToolIcon(DrawingTool tool)
        {
            // At most one of the four icons stays visible. An ink tool not listed here hides all
            // four and gets the "Draw" tooltip.
            DrawToolPenIcon.Visibility = tool == DrawingTool.Draw ? Visibility.Visible : Visibility.Collapsed;
            DrawToolLineIcon.Visibility = tool == DrawingTool.Line ? Visibility.Visible : Visibility.Collapsed;
            DrawToolRectangleIcon.Visibility = tool == DrawingTool.Rectangle ? Visibility.Visible : Visibility.Collapsed;
            DrawToolArrowIcon.Visibility = tool == DrawingTool.Arrow ? Visibility.Visible : Visibility.Collapsed;
            BtnDraw.ToolTip = tool switch
            {
                DrawingTool.Line => "Line",
                DrawingTool.Rectangle => "Rectangle",
                DrawingTool.Arrow => "Arrow",
                _ => "Draw"
            };
        }

        private void UpdateBrushSizeDisplay()
        {
            // The property callback can run before this named element exists, and the check skips
            // the update then.
            if (BrushSizePopupValue is not null)
            {
                // The "0" format rounds to a whole number: 12.6 shows as "Size: 13 px".
                BrushSizePopupValue.Text = $"Size: {BrushSize:0} px";
            }
        }
    }
}
