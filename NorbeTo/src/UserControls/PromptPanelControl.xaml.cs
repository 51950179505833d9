/*
 * Hosts a WPF prompt panel whose text box gets small clickable colour swatches drawn over any
 * four-digit RAL code in the text. Every text edit first passes through EnsureRalPreviewSpacing.
 * That pass uppercases the prefix, puts a two-character marker in front of each code and shrinks
 * markers whose code has been removed. RefreshRalColorOverlay then queues one redraw of the
 * swatches into the gap each marker leaves, clipped to the text box viewport, and picking a colour
 * from a swatch rewrites that code in place. Separately, the input area switches between a
 * collapsed and an expanded height from the wrapped line count whenever the prompt is shown or
 * hidden.
 */
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Attached;
using NorbeTo.Services.Pulse;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorbeTo.UserControls
{
    public partial class PromptPanelControl : UserControl
    {
        /// <summary>
        /// Two-character marker placed directly before each RAL code so the text leaves a gap wide
        /// enough for the colour swatch. Its length of 2 drives all the index and caret shifts
        /// below.
        /// </summary>
        private const string RalPreviewSpacing = "\u2001 ";
        /// <summary>
        /// Matches "RAL" plus exactly four digits in any letter case, captured in group 1:
        /// "ral3020" matches, "RAL30201" does not because of the negative lookahead. The word
        /// boundary still holds after the marker, since the marker ends in a space.
        /// </summary>
        private static readonly Regex RalColorRegex = new(
            @"\bRAL(\d{4})(?!\d)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The most recently queued overlay redraw; kept so a still-pending one can be aborted and
        /// only the latest runs.
        /// </summary>
        private DispatcherOperation _ralOverlayUpdateOperation;
        /// <summary>
        /// Re-entrancy guard: writing the normalized text raises TextChanged again, which would
        /// otherwise re-run the normalization on its own output.
        /// </summary>
        private bool _isNormalizingRalSpacing;
        private IUiPulseService _uiPulseService;
        /// <summary>
        /// A prompt wrapping to this many lines or more gets the expanded layout in
        /// ApplyInputLayoutForCurrentText.
        /// </summary>
        public const int ExpandWhenLineCountAtLeast = 3;
        public const int CollapseWhenLineCountBelow = 2;
        /// <summary>
        /// Heights in device-independent units that ApplyInputLayout assigns to the panel, its host
        /// and the text box limit for the collapsed and expanded states.
        /// </summary>
        public const double CollapsedInputHeight = 52;
        public const double ExpandedInputHeight = 130;
        public const double CollapsedTextBoxMaxHeight = 120;
        public const double ExpandedTextBoxMaxHeight = 220;
        public const int ResizeAnimationDurationMs = 220;

        public PromptPanelControl()
        {
            InitializeComponent();
            // The text box does not expose ScrollChanged itself; it is a routed event bubbling
            // from the inner ScrollViewer, so it is hooked with AddHandler.
            InputTextBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(InputTextBox_ScrollChanged));
            InputTextBox.SizeChanged += InputTextBox_SizeChanged;
            InputTextBox.Loaded += InputTextBox_Loaded;
            // Initialize RAL overlay with default Prompt value
            RefreshRalColorOverlay(Prompt);
            // Warm the RAL popup during startup to avoid first-use creation work.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(RalColorPickerPopup.Preload));
        }

        /// <summary>
        /// Reacts only when the flag turns true; turning it false does nothing. It then draws
        /// attention to the prompt border and moves focus into the input.
        /// </summary>
        private static void OnIsSelectedAreaActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PromptPanelControl control &&
                e.NewValue is bool isActive &&
                isActive)
            {
                control.PulsePromptBorder();
                control.FocusPromptInput();
            }
        }

        public void FocusPromptInput()
        {
            // A hidden prompt must not take keyboard focus.
            if (!IsPromptVisible)
            {
                return;
            }

            // Deferred at Input priority so focus is applied after the current change finishes
            // processing. Setting the caret to the text length puts it after the last character,
            // or at 0 for null text.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                InputTextBox.Focus();
                Keyboard.Focus(InputTextBox);
                InputTextBox.CaretIndex = InputTextBox.Text?.Length ?? 0;
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// When the border is already loaded, it pulses directly. Otherwise the request goes to the
        /// pulse service by element name so it can run once that element exists. Both paths use the
        /// same factor.
        /// </summary>
        private void PulsePromptBorder()
        {
            // Resolved lazily from the application's service provider on first use and cached. It
            // stays null if the app or service is absent, in which case the not-loaded path does
            // nothing.
            _uiPulseService ??= (Application.Current as App)?.Services.GetService<IUiPulseService>();
            if (PromptBorder?.IsLoaded == true)
            {
                FlowPulseEffect.Pulse(PromptBorder, 1.31);
                return;
            }

            _uiPulseService?.PulseWhenAvailable("PromptBorder", 1.31);
        }

        #region DependencyProperties
        /// <summary>
        /// Two-way by default, so typing in a bound text box writes back to the source.
        /// OnPromptChanged refreshes the swatches when the value arrives from outside.
        /// </summary>
        public static readonly DependencyProperty PromptProperty =
                DependencyProperty.Register(
                                                nameof(Prompt),
                                                typeof(string),
                                                typeof(PromptPanelControl),
                                                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPromptChanged));

        /// <summary>
        /// Defaults to true; OnIsPromptVisibleChanged resizes the input whenever it flips.
        /// </summary>
        public static readonly DependencyProperty IsPromptVisibleProperty =
        DependencyProperty.Register(
                                                nameof(IsPromptVisible),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(true, OnIsPromptVisibleChanged));

        public static readonly DependencyProperty GenerateCommandProperty =
                DependencyProperty.Register(
                                                nameof(GenerateCommand),
                                                typeof(ICommand),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(null));

        public static readonly DependencyProperty IsImageRequiredProperty =
                DependencyProperty.Register(
                                                nameof(IsImageRequired),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(false));
        public static readonly DependencyProperty IsMediaLoadedProperty =
                DependencyProperty.Register(
                                                nameof(IsMediaLoaded),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(false));

        public static readonly DependencyProperty IsPromptRequiredProperty =
                DependencyProperty.Register(
                                                nameof(IsPromptRequired),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(false));

        public static readonly DependencyProperty IsCostLoadingProperty =
                DependencyProperty.Register(
                                                nameof(IsCostLoading),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(false));

        public static readonly DependencyProperty HasEnoughCreditsProperty =
                DependencyProperty.Register(
                                                nameof(HasEnoughCredits),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(true));

        public static readonly DependencyProperty PrivateModeOnProperty =
                DependencyProperty.Register(
                                                nameof(PrivateModeOn),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(false));

        public static readonly DependencyProperty PresentationModeOnProperty =
                DependencyProperty.Register(
                                                nameof(PresentationModeOn),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(false));

        public static readonly DependencyProperty CostTextProperty =
                DependencyProperty.Register(
                                                nameof(CostText),
                                                typeof(string),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty CreditPoolTextProperty =
                DependencyProperty.Register(
                                                nameof(CreditPoolText),
                                                typeof(string),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty MakeButtonTextProperty =
                DependencyProperty.Register(
                                                nameof(MakeButtonText),
                                                typeof(string),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata("Make"));

        public static readonly DependencyProperty MakeButtonToolTipProperty =
                DependencyProperty.Register(
                                                nameof(MakeButtonToolTip),
                                                typeof(string),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(null));

        public static readonly DependencyProperty PromptPlaceholderProperty =
                DependencyProperty.Register(
                                                nameof(PromptPlaceholder),
                                                typeof(string),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata("Enter your prompt in any language..."));

        public static readonly DependencyProperty MakeButtonIconProperty =
                DependencyProperty.Register(
                                                nameof(MakeButtonIcon),
                                                typeof(object),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(null));

        public static readonly DependencyProperty AiChatCommandProperty =
                DependencyProperty.Register(
                                                nameof(AiChatCommand),
                                                typeof(ICommand),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(null));

        public static readonly DependencyProperty ReferenceImageEnabledProperty =
                DependencyProperty.Register(
                                                nameof(ReferenceImageEnabled),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(false));

        /// <summary>
        /// Two-way by default so the bound path round-trips without an explicit binding mode.
        /// </summary>
        public static readonly DependencyProperty ReferenceImagePathProperty =
                DependencyProperty.Register(
                                                nameof(ReferenceImagePath),
                                                typeof(string),
                                                typeof(PromptPanelControl),
                                                new FrameworkPropertyMetadata(
                                                                                null,
                                                                                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ReferenceImageAddCommandProperty =
                DependencyProperty.Register(
                                                nameof(ReferenceImageAddCommand),
                                                typeof(ICommand),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(null));

        public static readonly DependencyProperty ReferenceImageRemoveCommandProperty =
                DependencyProperty.Register(
                                                nameof(ReferenceImageRemoveCommand),
                                                typeof(ICommand),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(null));

        /// <summary>
        /// Turning this on pulses the prompt border and focuses the input through
        /// OnIsSelectedAreaActiveChanged.
        /// </summary>
        public static readonly DependencyProperty IsSelectedAreaActiveProperty =
                DependencyProperty.Register(
                                                nameof(IsSelectedAreaActive),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(false, OnIsSelectedAreaActiveChanged));

        public static readonly DependencyProperty IsDrawTabActiveProperty =
                DependencyProperty.Register(
                                                nameof(IsDrawTabActive),
                                                typeof(bool),
                                                typeof(PromptPanelControl),
                                                new PropertyMetadata(false));

        /// <summary>
        /// Covers programmatic and bound changes of Prompt. Direct typing is handled by the
        /// text-change handler, which also normalizes spacing.
        /// </summary>
        private static void OnPromptChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PromptPanelControl control)
            {
                // Update color overlay when Prompt changes programmatically
                control.RefreshRalColorOverlay(e.NewValue as string);
            }
        }

        public string Prompt 
        { 
            get => (string)GetValue(PromptProperty);
            set => SetValue(PromptProperty, value);
        }

        public bool IsPromptVisible
        {
            get => (bool)GetValue(IsPromptVisibleProperty);
            set => SetValue(IsPromptVisibleProperty, value);
        }
        
        public ICommand AiChatCommand
        {
            get => (ICommand)GetValue(AiChatCommandProperty);
            set => SetValue(AiChatCommandProperty, value);
        }

        public bool PrivateModeOn
        {
            get => (bool)GetValue(PrivateModeOnProperty);
            set => SetValue(PrivateModeOnProperty, value);
        }
        
        public bool PresentationModeOn
        {
            get => (bool)GetValue(PresentationModeOnProperty);
            set => SetValue(PresentationModeOnProperty, value);
        }
        
        public ICommand GenerateCommand
        {
            get => (ICommand)GetValue(GenerateCommandProperty);
            set => SetValue(GenerateCommandProperty, value);
        }

        public bool IsImageRequired
        {
            get => (bool)GetValue(IsImageRequiredProperty);
            set => SetValue(IsImageRequiredProperty, value);
        }

        public bool IsMediaLoaded
        {
            get => (bool)GetValue(IsMediaLoadedProperty);
            set => SetValue(IsMediaLoadedProperty, value);
        }

        public bool IsPromptRequired
        {
            get => (bool)GetValue(IsPromptRequiredProperty);
            set => SetValue(IsPromptRequiredProperty, value);
        }
        
        public bool IsCostLoading
        {
            get => (bool)GetValue(IsCostLoadingProperty);
            set => SetValue(IsCostLoadingProperty, value);
        }

        public bool HasEnoughCredits
        {
            get => (bool)GetValue(HasEnoughCreditsProperty);
            set => SetValue(HasEnoughCreditsProperty, value);
        }

        public string CostText
        {
            get => (string)GetValue(CostTextProperty);
            set => SetValue(CostTextProperty, value);
        }

        public string CreditPoolText
        {
            get => (string)GetValue(CreditPoolTextProperty);
            set => SetValue(CreditPoolTextProperty, value);
        }
        
        public string MakeButtonText
        {
            get => (string)GetValue(MakeButtonTextProperty);
            set => SetValue(MakeButtonTextProperty, value);
        }
        
        public string MakeButtonToolTip
        {
            get => (string)GetValue(MakeButtonToolTipProperty);
            set => SetValue(MakeButtonToolTipProperty, value);
        }
        
        public string PromptPlaceholder
        {
            get => (string)GetValue(PromptPlaceholderProperty);
            set => SetValue(PromptPlaceholderProperty, value);
        }
        
        public object MakeButtonIcon
        {
            get => GetValue(MakeButtonIconProperty);
            set => SetValue(MakeButtonIconProperty, value);
        }

        public bool ReferenceImageEnabled
        {
            get => (bool)GetValue(ReferenceImageEnabledProperty);
            set => SetValue(ReferenceImageEnabledProperty, value);
        }

        public string ReferenceImagePath
        {
            get => (string)GetValue(ReferenceImagePathProperty);
            set => SetValue(ReferenceImagePathProperty, value);
        }

        public ICommand ReferenceImageAddCommand
        {
            get => (ICommand)GetValue(ReferenceImageAddCommandProperty);
            set => SetValue(ReferenceImageAddCommandProperty, value);
        }

        public ICommand ReferenceImageRemoveCommand
        {
            get => (ICommand)GetValue(ReferenceImageRemoveCommandProperty);
            set => SetValue(ReferenceImageRemoveCommandProperty, value);
        }

        public bool IsSelectedAreaActive
        {
            get => (bool)GetValue(IsSelectedAreaActiveProperty);
            set => SetValue(IsSelectedAreaActiveProperty, value);
        }

        public bool IsDrawTabActive
        {
            get => (bool)GetValue(IsDrawTabActiveProperty);
            set => SetValue(IsDrawTabActiveProperty, value);
        }

        #endregion

        /// <summary>
        /// Resizing rewraps the text, so character rectangles move; the clip and swatch positions
        /// are recomputed.
        /// </summary>
        private void InputTextBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRalColorOverlayClip();
            RefreshRalColorOverlay(Prompt);
        }

        private void InputTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateRalColorOverlayClip();
            RefreshRalColorOverlay(Prompt);
        }

        /// <summary>
        /// Normalization runs first so the overlay is positioned against the final text, including
        /// any inserted markers.
        /// </summary>
        private void InputTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnsureRalPreviewSpacing();
            RefreshRalColorOverlay(InputTextBox.Text);
        }

        /// <summary>
        /// Scrolling shifts every character rectangle and the visible viewport, so the clip and
        /// swatches are rebuilt.
        /// </summary>
        private void InputTextBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateRalColorOverlayClip();
            RefreshRalColorOverlay(Prompt);
        }

        /// <summary>
        /// Clips the swatch canvas to the visible viewport of the text box, so swatches for lines
        /// scrolled out of view are not drawn over the borders or neighbouring controls.
        /// </summary>
        private void UpdateRalColorOverlayClip()
        {
            // The template part is preferred; if the template names it differently, the first
            // ScrollViewer found in the visual tree is used. With neither, the existing clip is
            // kept.
            var contentHost = InputTextBox.Template.FindName("PART_ContentHost", InputTextBox) as ScrollViewer
                              ?? FindVisualChild<ScrollViewer>(InputTextBox);
            if (contentHost is null)
            {
                return;
            }

            // The viewport origin is translated into overlay coordinates so the clip rectangle
            // lines up even when the two elements are offset from each other.
            var origin = contentHost.TranslatePoint(new Point(0, 0), RalColorOverlay);
            RalColorOverlay.Clip = new System.Windows.Media.RectangleGeometry(new Rect(
                origin,
                new Size(contentHost.ViewportWidth, contentHost.ViewportHeight)));
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T, checking each child
        /// before descending into it. It returns null when none exists.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                {
                    return result;
                }

                var nested = FindVisualChild<T>(child);
                if (nested is not null)
                {
                    return nested;
                }
            }

            return default;
        }

        /// <summary>
        /// Rewrites the text box so that each RAL code has an uppercase prefix and the marker right
        /// in front of it, and any marker not followed by a code becomes a plain space. The text is
        /// written back only if something changed, with the caret shifted to stay beside the same
        /// characters.
        /// </summary>
        private void EnsureRalPreviewSpacing()
        {
            if (_isNormalizingRalSpacing)
            {
                return;
            }

            var prompt = InputTextBox.Text ?? string.Empty;
            var caretIndex = InputTextBox.CaretIndex;
            var changed = RemoveOrphanedRalPreviewSpacing(ref prompt, ref caretIndex);
            // Matches are handled from last to first, so inserting before a later match never
            // shifts the indices of the earlier ones still to be processed.
            var matches = RalColorRegex.Matches(prompt).Cast<Match>().Reverse().ToList();
            foreach (var match in matches)
            {
                // Case normalization only: "ral3020" becomes "RAL3020". The length is unchanged,
                // so match.Index and later positions stay valid.
                var number = "RAL" + match.Groups[1].Value;
                if (!string.Equals(match.Value, number, StringComparison.Ordinal))
                {
                    prompt = prompt.Remove(match.Index, match.Length).Insert(match.Index, number);
                    changed = true;
                }

                // Checks the two characters just before the code. Codes at index 0 or 1 cannot
                // have a marker yet and always receive one.
                var hasPreviewSpacing =
                    match.Index >= RalPreviewSpacing.Length &&
                    prompt.AsSpan(match.Index - RalPreviewSpacing.Length, RalPreviewSpacing.Length)
                        .SequenceEqual(RalPreviewSpacing);
                if (hasPreviewSpacing)
                {
                    continue;
                }

                var insertionStart = match.Index;
                prompt = prompt.Insert(insertionStart, RalPreviewSpacing);
                // Example: for "use RAL3020" with the caret at 11, the marker goes in at 4 and the
                // caret moves to 13. A caret exactly at 4 is not shifted, so it ends up before the
                // marker.
                if (insertionStart < caretIndex)
                {
                    caretIndex += RalPreviewSpacing.Length;
                }

                changed = true;
            }

            if (!changed)
            {
                return;
            }

            // The flag brackets the write because assigning Text raises TextChanged synchronously
            // and re-enters this method. The caret is clamped in case it exceeds the new length.
            _isNormalizingRalSpacing = true;
            InputTextBox.Text = prompt;
            InputTextBox.CaretIndex = Math.Min(caretIndex, prompt.Length);
            _isNormalizingRalSpacing = false;
        }

        /// <summary>
        /// Walks the markers from the end of the text toward the start. A marker immediately
        /// followed by a RAL code is kept. Any other marker is replaced by one ordinary space,
        /// making the text one character shorter, and the method reports whether any replacement
        /// happened.
        /// </summary>
        private static bool RemoveOrphanedRalPreviewSpacing(ref string text, ref int caretIndex)
        {
            var changed = false;
            var spacingIndex = text.LastIndexOf(RalPreviewSpacing, StringComparison.Ordinal);
            while (spacingIndex >= 0)
            {
                var ralStart = spacingIndex + RalPreviewSpacing.Length;
                var ralMatch = RalColorRegex.Match(text, ralStart);
                // The match must begin exactly where the marker ends. A code found further along
                // belongs to a different position and does not keep this marker.
                if (ralMatch.Success && ralMatch.Index == ralStart)
                {
                    // At index 0 there is nothing earlier to search, and this branch avoids
                    // passing a negative start index.
                    spacingIndex = spacingIndex == 0
                        ? -1
                        : text.LastIndexOf(RalPreviewSpacing, spacingIndex - 1, StringComparison.Ordinal);
                    continue;
                }

                text = text.Remove(spacingIndex, RalPreviewSpacing.Length).Insert(spacingIndex, " ");
                if (spacingIndex < caretIndex)
                {
                    // The caret moves back by one for the removed character, but never before the
                    // replacement space. Example: marker at 4, caret 13 becomes 12; caret 5,
                    // between the marker's characters, stays at 5.
                    caretIndex = Math.Max(spacingIndex + 1, caretIndex - RalPreviewSpacing.Length + 1);
                }

                changed = true;
                spacingIndex = spacingIndex == 0
                    ? -1
                    : text.LastIndexOf(RalPreviewSpacing, spacingIndex - 1, StringComparison.Ordinal);
            }

            return changed;
        }

        /// <summary>
        /// Queues a rebuild of every swatch at Loaded priority, after layout, so character
        /// rectangles reflect the current wrap. Any earlier pending rebuild is aborted, so bursts
        /// of edits, scrolls and resizes collapse into one pass.
        /// </summary>
        private void RefreshRalColorOverlay(string prompt)
        {
            // Guards calls made before the named elements exist, such as a Prompt change raised
            // during InitializeComponent.
            if (RalColorOverlay is null || InputTextBox is null) return;

            if (_ralOverlayUpdateOperation?.Status == DispatcherOperationStatus.Pending)
            {
                _ralOverlayUpdateOperation.Abort();
            }

            _ralOverlayUpdateOperation = Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateRalColorOverlayClip();
                RalColorOverlay.Children.Clear();
                // The live text box contents win; the passed prompt is used only when the text box
                // has no text.
                var promptText = InputTextBox.Text ?? prompt ?? string.Empty;

                var matches = RalColorRegex.Matches(promptText);
                foreach (Match match in matches)
                {
                    // Codes not found in the popup's colour table get no swatch but keep their
                    // marker.
                    if (!RalColorPickerPopup.RalColorsByNumber.TryGetValue(match.Groups[1].Value, out var ralColor))
                    {
                        continue;
                    }

                    // Measures from the start of the marker, two characters before the code,
                    // clamped at 0 for a code at the very start.
                    var ralStart = Math.Max(0, match.Index - RalPreviewSpacing.Length);
                    // An empty rectangle means the character has no layout position yet, so the
                    // swatch is skipped until a later refresh.
                    var ralRect = InputTextBox.GetRectFromCharacterIndex(ralStart, true);
                    if (ralRect.IsEmpty)
                    {
                        continue;
                    }

                    var swatch = new Border
                    {
                        Width = 11,
                        Height = 11,
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ralColor.Hex)),
                        BorderBrush = Brushes.White,
                        BorderThickness = new Thickness(0.5),
                        CornerRadius = new CornerRadius(1),
                        Cursor = Cursors.Hand,
                        Tag = match.Index,
                        ToolTip = "Choose " + ralColor.DisplayNumber
                    };
                    swatch.MouseLeftButtonDown += RalPreview_MouseLeftButtonDown;

                    // The gap between the marker start and the code start is the space the swatch
                    // should sit in.
                    var ralEndRect = InputTextBox.GetRectFromCharacterIndex(match.Index, true);
                    var spacingWidth = Math.Max(0, ralEndRect.X - ralRect.X);
                    // The swatch is centred in the gap, but never closer than 8 units to the code,
                    // then nudged 1 unit left. Example: marker at X 40 and code at X 62 give a
                    // 22-unit gap and a centre of 45.5. The cap of 62-11-8 = 43 wins, so Left is
                    // 42.
                    var markerLeft = ralRect.X + Math.Max(0, (spacingWidth - swatch.Width) / 2);
                    Canvas.SetLeft(swatch, Math.Min(markerLeft, ralEndRect.X - swatch.Width - 8) - 1);
                    // Vertically centred on the line: a 16-unit line puts the 11-unit swatch 2.5
                    // units below the line top.
                    Canvas.SetTop(swatch, ralRect.Y + Math.Max(0, (ralRect.Height - swatch.Height) / 2));
                    RalColorOverlay.Children.Add(swatch);
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Opens the colour picker at the mouse and, if a colour is chosen, replaces the code this
        /// swatch belongs to with the chosen colour's number.
        /// </summary>
        private async void RalPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border previewSwatch || previewSwatch.Tag is not int ralStart)
            {
                return;
            }

            // Marks the click as handled so it does not route on to the text box underneath.
            e.Handled = true;
            if (Application.Current.MainWindow is not Window owner)
            {
                return;
            }

            var selectedColor = await RalColorPickerPopup.ShowAtMouseAsync(owner);
            if (selectedColor is null)
            {
                return;
            }

            var prompt = InputTextBox.Text ?? string.Empty;
            // The text may have changed while the picker was open. Replacement goes ahead only if
            // a code still starts exactly at the stored index; otherwise the choice is dropped.
            var match = RalColorRegex.Match(prompt, ralStart);
            if (!match.Success || match.Index != ralStart)
            {
                return;
            }

            // Replacing through the selection raises TextChanged, so the spacing normalization and
            // swatch refresh run on the edited text.
            InputTextBox.Select(match.Index, match.Length);
            InputTextBox.SelectedText = selectedColor.DisplayNumber;
            InputTextBox.CaretIndex = match.Index + selectedColor.DisplayNumber.Length;
            InputTextBox.Focus();
        }

        private void ClearAllMenuItem_Click(object sender, RoutedEventArgs e)
        {
            InputTextBox.Clear();
            InputTextBox.Focus();
        }

        /// <summary>
        /// Inserts a marker, the picked colour number and a trailing space in place of the current
        /// selection, or at the caret when nothing is selected.
        /// </summary>
        private async void InsertRalColorMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is not Window owner)
            {
                return;
            }

            // Selection is captured before awaiting, since the popup can take focus and alter the
            // text box selection while open.
            var insertionStart = InputTextBox.SelectionStart;
            var selectionLength = InputTextBox.SelectionLength;
            var selectedColor = await RalColorPickerPopup.ShowAtMouseAsync(owner);
            if (selectedColor is null)
            {
                return;
            }

            // If the display number matches the RAL pattern, the marker already precedes it and
            // normalization leaves it alone. Otherwise the orphan pass turns the marker into one
            // space.
            var insertedText = RalPreviewSpacing + selectedColor.DisplayNumber + " ";
            InputTextBox.Select(insertionStart, selectionLength);
            InputTextBox.SelectedText = insertedText;
            InputTextBox.CaretIndex = insertionStart + insertedText.Length;
            InputTextBox.SelectionLength = 0;
            InputTextBox.Focus();
        }

        /// <summary>
        /// On show, resizing waits for Loaded priority so the text box has been laid out and its
        /// line count is meaningful. On hide, the input snaps to the collapsed size immediately.
        /// </summary>
        private static void OnIsPromptVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PromptPanelControl control)
            {
                return;
            }

            if (e.NewValue is bool isVisible && isVisible)
            {
                control.Dispatcher.BeginInvoke(
                    new Action(control.ApplyInputLayoutForCurrentText),
                    DispatcherPriority.Loaded);
            }
            else
            {
                // Animation can be interrupted while hidden; keep the next expansion normal.
                control.ResetInputLayoutToCollapsedSize();
            }
        }

        private void ResetInputLayoutToCollapsedSize()
        {
            ApplyInputLayout(true);
        }

        private void ApplyInputLayoutForCurrentText()
        {
            InputTextBox.UpdateLayout();
            // UpdateLayout forces a measure so the line count reflects the current width. Example:
            // 2 wrapped lines collapse to 52, while 3 lines expand to 130 with a 220 text limit.
            ApplyInputLayout(!IsPromptVisible || GetPromptLineCount() < ExpandWhenLineCountAtLeast);
        }

        /// <summary>
        /// Returns how many lines the prompt wraps to, falling back to 1, and so to the collapsed
        /// layout, whenever layout information is unavailable or querying it throws.
        /// </summary>
        private int GetPromptLineCount()
        {
            try
            {
                if (!InputTextBox.IsLoaded || InputTextBox.ActualWidth <= 0)
                {
                    return 1;
                }

                // LineCount is -1 when WPF has no layout information, so only positive values are
                // trusted.
                if (InputTextBox.LineCount > 0)
                {
                    return InputTextBox.LineCount;
                }

                // Fallback: the line index of the position just past the last character, plus one,
                // gives the number of lines.
                var lastCharIndex = InputTextBox.GetLineIndexFromCharacterIndex(InputTextBox.Text?.Length ?? 0);
                return lastCharIndex >= 0 ? lastCharIndex + 1 : 1;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Any running animation on these properties would override a local value, so each
        /// animation is cleared first. The new heights and text box limit then take effect at once.
        /// </summary>
        private void ApplyInputLayout(bool collapsed)
        {
            InputPanel.BeginAnimation(HeightProperty, null);
            InputHost.BeginAnimation(HeightProperty, null);
            InputTextBox.BeginAnimation(MaxHeightProperty, null);

            InputPanel.Height = collapsed ? CollapsedInputHeight : ExpandedInputHeight;
            InputHost.Height = collapsed ? CollapsedInputHeight : ExpandedInputHeight;
            InputTextBox.MaxHeight = collapsed ? CollapsedTextBoxMaxHeight : ExpandedTextBoxMaxHeight;
        }

    }
}
