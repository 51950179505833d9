/*
 * Shows a searchable grid of RAL colors in a popup and returns the picked RalColor, or null when
 * dismissed, as a task. One shared instance from SharedPicker serves every ShowAtMouseAsync call.
 * Each ShowAsync swaps in a fresh TaskCompletionSource, clears the search box and wraps the
 * control in a new Popup. The search box accepts only digit keystrokes, and each text change
 * refreshes ColorsView, whose filter keeps colors whose number contains the typed digits.
 * Selection and dismissal end in ClosePopup, and Popup_Closed does the shared cleanup: it releases
 * capture and detaches the control so it can be shown again.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace NorbeTo.UserControls;
public partial class RalColorPickerPopup : UserControl
    {
        /// <summary>
        /// Numbers are stored as bare digit strings so the digit-only search can match them
        /// directly. No sort is applied to the view, so the grid shows colors in this list's order.
        /// </summary>
        public static IReadOnlyList<RalColor> RalColors { get; } =
        [
            // RAL 1000s - Yellows
            new RalColor("1000", "#CDBA88"),
            new RalColor("1001", "#D0B084"),
            new RalColor("1002", "#D2AA6D"),
            new RalColor("1003", "#F9A800"),
            new RalColor("1004", "#E49E00"),
            new RalColor("1005", "#CB8E00"),
            new RalColor("1006", "#E29000"),
            new RalColor("1007", "#E88C00"),
            new RalColor("1011", "#AF804F"),
            new RalColor("1012", "#DDAF27"),
            new RalColor("1013", "#E3D9C6"),
            new RalColor("1014", "#DDC49A"),
            new RalColor("1015", "#E6D2B5"),
            new RalColor("1016", "#F1DD38"),
            new RalColor("1017", "#F6A950"),
            new RalColor("1018", "#FACA30"),
            new RalColor("1019", "#A48F7A"),
            new RalColor("1020", "#A08F65"),
            new RalColor("1021", "#F6B600"),
            new RalColor("1023", "#F7B500"),
            new RalColor("1024", "#BA8F4C"),
            new RalColor("1026", "#FFFF00"),
            new RalColor("1027", "#A77F0E"),
            new RalColor("1028", "#FF9B00"),
            new RalColor("1032", "#E2A300"),
            new RalColor("1033", "#F99A1C"),
            new RalColor("1034", "#EB9C52"),
            new RalColor("1035", "#908370"),
            new RalColor("1036", "#80643F"),
            new RalColor("1037", "#F09200"),
            // RAL 2000s - Oranges
            new RalColor("2000", "#DA6E00"),
            new RalColor("2001", "#BA481B"),
            new RalColor("2002", "#BF3922"),
            new RalColor("2003", "#F67828"),
            new RalColor("2004", "#E25303"),
            new RalColor("2005", "#FF4D06"),
            new RalColor("2007", "#FFB200"),
            new RalColor("2008", "#ED6B21"),
            new RalColor("2009", "#DE5307"),
            new RalColor("2010", "#D05D29"),
            new RalColor("2011", "#E26E0E"),
            new RalColor("2012", "#D5654D"),
            new RalColor("2013", "#923E25"),
            new RalColor("2017", "#FC5500"),

            // RAL 3000s - Reds
            new RalColor("3000", "#A72920"),
            new RalColor("3001", "#9B2423"),
            new RalColor("3002", "#9B2321"),
            new RalColor("3003", "#861A22"),
            new RalColor("3004", "#6B1C23"),
            new RalColor("3005", "#59191F"),
            new RalColor("3007", "#3E2022"),
            new RalColor("3009", "#6D342D"),
            new RalColor("3011", "#792423"),
            new RalColor("3012", "#C6846D"),
            new RalColor("3013", "#972E25"),
            new RalColor("3014", "#CB7375"),
            new RalColor("3015", "#D8A0A6"),
            new RalColor("3016", "#A63D30"),
            new RalColor("3017", "#CA555D"),
            new RalColor("3018", "#C1434A"),
            new RalColor("3020", "#BB1E10"),
            new RalColor("3022", "#CF6955"),
            new RalColor("3024", "#FF2D21"),
            new RalColor("3026", "#FF2A1B"),
            new RalColor("3027", "#AB273C"),
            new RalColor("3028", "#CC2C24"),
            new RalColor("3031", "#A63437"),
            new RalColor("3032", "#701D24"),
            new RalColor("3033", "#A53A2D"),

            // RAL 4000s - Purples
            new RalColor("4001", "#816183"),
            new RalColor("4002", "#8D3C4B"),
            new RalColor("4003", "#C4618C"),
            new RalColor("4004", "#651E38"),
            new RalColor("4005", "#76689A"),
            new RalColor("4006", "#903373"),
            new RalColor("4007", "#47243C"),
            new RalColor("4008", "#844C82"),
            new RalColor("4009", "#9D8692"),
            new RalColor("4010", "#BB4077"),
            new RalColor("4011", "#6E6387"),
            new RalColor("4012", "#6B6B7F"),

            // RAL 5000s - Blues
            new RalColor("5000", "#304F6E"),
            new RalColor("5001", "#0E4C64"),
            new RalColor("5002", "#00387B"),
            new RalColor("5003", "#1F3855"),
            new RalColor("5004", "#191E28"),
            new RalColor("5005", "#005387"),
            new RalColor("5007", "#376B8C"),
            new RalColor("5008", "#2B3A44"),
            new RalColor("5009", "#225F78"),
            new RalColor("5010", "#004F7C"),
            new RalColor("5011", "#1A2B3C"),
            new RalColor("5012", "#0089B6"),
            new RalColor("5013", "#193153"),
            new RalColor("5014", "#637D96"),
            new RalColor("5015", "#007CB0"),
            new RalColor("5017", "#005B8C"),
            new RalColor("5018", "#058B8C"),
            new RalColor("5019", "#005E83"),
            new RalColor("5020", "#00414B"),
            new RalColor("5021", "#007577"),
            new RalColor("5022", "#222D5A"),
            new RalColor("5023", "#42698C"),
            new RalColor("5024", "#6093AC"),
            new RalColor("5025", "#21697C"),
            new RalColor("5026", "#0F3052"),

            // RAL 6000s - Greens
            new RalColor("6000", "#3C7460"),
            new RalColor("6001", "#366735"),
            new RalColor("6002", "#325928"),
            new RalColor("6003", "#50533C"),
            new RalColor("6004", "#024442"),
            new RalColor("6005", "#114232"),
            new RalColor("6006", "#3C392E"),
            new RalColor("6007", "#2C3222"),
            new RalColor("6008", "#37342A"),
            new RalColor("6009", "#27352A"),
            new RalColor("6010", "#4D6F39"),
            new RalColor("6011", "#6C7C59"),
            new RalColor("6012", "#303D3A"),
            new RalColor("6013", "#7D765A"),
            new RalColor("6014", "#474135"),
            new RalColor("6015", "#3D3D36"),
            new RalColor("6016", "#00694C"),
            new RalColor("6017", "#587F40"),
            new RalColor("6018", "#61993B"),
            new RalColor("6019", "#B9CEAC"),
            new RalColor("6020", "#37422F"),
            new RalColor("6021", "#8A9977"),
            new RalColor("6022", "#3A3327"),
            new RalColor("6024", "#008351"),
            new RalColor("6025", "#5E6E3B"),
            new RalColor("6026", "#005F4E"),
            new RalColor("6027", "#7EBAB5"),
            new RalColor("6028", "#315442"),
            new RalColor("6029", "#006F3D"),
            new RalColor("6032", "#237F52"),
            new RalColor("6033", "#46877F"),
            new RalColor("6034", "#7AACAC"),
            new RalColor("6035", "#194D25"),
            new RalColor("6036", "#04574B"),
            new RalColor("6037", "#008B29"),
            new RalColor("6038", "#00B51A"),
            new RalColor("6039", "#B3C43E"),

            // RAL 7000s - Greys
            new RalColor("7000", "#7A888E"),
            new RalColor("7001", "#8C969D"),
            new RalColor("7002", "#817863"),
            new RalColor("7003", "#7A7669"),
            new RalColor("7004", "#9B9B9B"),
            new RalColor("7005", "#6C6E6B"),
            new RalColor("7006", "#766A5E"),
            new RalColor("7008", "#745E3D"),
            new RalColor("7009", "#5D6058"),
            new RalColor("7010", "#585C56"),
            new RalColor("7011", "#52595D"),
            new RalColor("7012", "#575D5E"),
            new RalColor("7013", "#575044"),
            new RalColor("7015", "#4F5358"),
            new RalColor("7016", "#383E42"),
            new RalColor("7021", "#2F3234"),
            new RalColor("7022", "#4C4A44"),
            new RalColor("7023", "#808076"),
            new RalColor("7024", "#45494E"),
            new RalColor("7026", "#374345"),
            new RalColor("7030", "#928E85"),
            new RalColor("7031", "#5B686D"),
            new RalColor("7032", "#B5B0A1"),
            new RalColor("7033", "#7F8274"),
            new RalColor("7034", "#92886F"),
            new RalColor("7035", "#C5C7C4"),
            new RalColor("7036", "#979392"),
            new RalColor("7037", "#7A7B7A"),
            new RalColor("7038", "#B0B0A9"),
            new RalColor("7039", "#6B665E"),
            new RalColor("7040", "#989EA1"),
            new RalColor("7042", "#8E9291"),
            new RalColor("7043", "#4F5250"),
            new RalColor("7044", "#B7B3A8"),
            new RalColor("7045", "#8D9295"),
            new RalColor("7046", "#7E868A"),
            new RalColor("7047", "#C8C8C7"),
            new RalColor("7048", "#817B73"),

            // RAL 8000s - Browns
            new RalColor("8000", "#89693E"),
            new RalColor("8001", "#9D622B"),
            new RalColor("8002", "#794D3E"),
            new RalColor("8003", "#7E4B26"),
            new RalColor("8004", "#8D4931"),
            new RalColor("8007", "#70452A"),
            new RalColor("8008", "#724A25"),
            new RalColor("8011", "#5A3826"),
            new RalColor("8012", "#66332B"),
            new RalColor("8014", "#4A3526"),
            new RalColor("8015", "#5E2F26"),
            new RalColor("8016", "#4C2B20"),
            new RalColor("8017", "#442F29"),
            new RalColor("8019", "#3D3635"),
            new RalColor("8022", "#1A1718"),
            new RalColor("8023", "#A45729"),
            new RalColor("8024", "#795038"),
            new RalColor("8025", "#755847"),
            new RalColor("8028", "#513A2A"),
            new RalColor("8029", "#7F4031"),

            // RAL 9000s - Whites/Greys
            new RalColor("9001", "#E9E0D2"),
            new RalColor("9002", "#D7D5CB"),
            new RalColor("9003", "#ECECE7"),
            new RalColor("9004", "#2B2B2C"),
            new RalColor("9005", "#0E0E10"),
            new RalColor("9006", "#A1A1A0"),
            new RalColor("9007", "#878581"),
            new RalColor("9010", "#F1ECE1"),
            new RalColor("9011", "#27292B"),
            new RalColor("9012", "#F8F2E9"),
            new RalColor("9016", "#F1F0EA"),
            new RalColor("9017", "#292C2F"),
            new RalColor("9018", "#C8CBC4"),
            new RalColor("9022", "#858583"),
            new RalColor("9023", "#797B7B")
        ];
        /// <summary>
        /// ToDictionary throws on a repeated key, so every Number in RalColors must be unique.
        /// Because this runs in static initialization, such a failure would surface as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        public static IReadOnlyDictionary<string, RalColor> RalColorsByNumber { get; } =
            RalColors.ToDictionary(color => color.Number);
        /// <summary>
        /// Matches any single non-digit character and is used to reject typed input that contains
        /// one.
        /// </summary>
        private static readonly Regex NonDigitRegex = new(@"\D", RegexOptions.Compiled);
        /// <summary>
        /// Lazy builds the shared picker on the first read of Value and never again. As a WPF
        /// control it belongs to the thread that made that first read, so Preload and
        /// ShowAtMouseAsync belong on the UI thread.
        /// </summary>
        private static readonly Lazy<RalColorPickerPopup> SharedPicker = new(() => new RalColorPickerPopup());
        /// <summary>
        /// Replaced at the start of every show, because a completed source cannot be reused.
        /// Handlers always complete whichever source is current.
        /// </summary>
        private TaskCompletionSource<RalColor> _result = new();
        private Popup _popup;

        /// <summary>
        /// The default view belongs to the RalColors collection itself, so any other binding that
        /// uses the default view of RalColors sees the same filter.
        /// </summary>
        public ICollectionView ColorsView { get; }
        public RalColorPickerPopup()
        {
            ColorsView = CollectionViewSource.GetDefaultView(RalColors);
            InitializeComponent();
            // Setting Filter immediately refreshes the view, which calls FilterColor and reads
            // SearchTextBox. The filter must therefore be assigned after InitializeComponent has
            // created the text box.
            ColorsView.Filter = FilterColor;
            // Click-away dismissal: mouse is captured to this control while the popup is open,
            // so non-captured mouse-down releases capture and raises this tunnel event (docs).
            AddHandler(
                Mouse.PreviewMouseDownOutsideCapturedElementEvent,
                new MouseButtonEventHandler(Popup_PreviewMouseDownOutsideCapturedElement),
                true);
            // Capture taken elsewhere (or lost on deactivation) while open also dismisses the picker.
            AddHandler(
                Mouse.LostMouseCaptureEvent,
                new MouseEventHandler(Picker_LostMouseCapture),
                true);
        }
        /// <summary>
        /// Forces the shared picker and its view to be built ahead of time, so the first
        /// ShowAtMouseAsync does not pay that cost.
        /// </summary>
        public static void Preload()
        {
            _ = SharedPicker.Value;
        }
        public static Task<RalColor> ShowAtMouseAsync(UIElement placementTarget)
        {
            ArgumentNullException.ThrowIfNull(placementTarget);
            // Every caller gets the same instance. A call made while it is already open returns
            // null at once instead of opening a second popup.
            return SharedPicker.Value.ShowAsync(placementTarget);
        }
        public Task<RalColor> ShowAsync(UIElement placementTarget)
        {
            ArgumentNullException.ThrowIfNull(placementTarget);
            // The caller already waiting keeps its own task, and the new request gets an
            // already-completed null result.
            if (_popup is {IsOpen: true})
            {
                return Task.FromResult<RalColor>(null);
            }
            // A fresh source keeps a new caller from receiving the previous show's completed
            // result.
            _result = new TaskCompletionSource<RalColor>();
            // Clearing changes the text when it was not empty, which raises TextChanged and
            // refreshes the view, so every color is listed again on open.
            SearchTextBox.Clear();
            // A new Popup is needed each time because ClearPopup removed this control from the
            // previous one. Focus is then given to the search box so the user can type right away.
            _popup = new Popup
            {
                Child = this,
                PlacementTarget = placementTarget,
                Placement = PlacementMode.Relative,
                AllowsTransparency = false,
                StaysOpen = true,
                Focusable = true
            };
            _popup.Closed += Popup_Closed;
            _popup.IsOpen = true;
            // Capture is taken after opening so outside presses and capture loss reach the
            // dismissal handlers for this show.
            Mouse.Capture(this, CaptureMode.SubTree);
            SearchTextBox.Focus();
            return _result.Task;
        }
        private bool FilterColor(object item)
        {
            // The match is an ordinal substring test on the trimmed text. Empty text matches every
            // color. Typing "50" keeps 5000 through 5026, because each of those numbers contains
            // "50".
            return item is RalColor color &&
                   color.Number.Contains(SearchTextBox.Text.Trim(), StringComparison.Ordinal);
        }
        private void SearchTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled stops it before it reaches the box, so a keystroke
            // containing any non-digit character never gets typed.
            e.Handled = NonDigitRegex.IsMatch(e.Text);
        }
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-runs FilterColor over every color so the grid tracks the current search text.
            ColorsView?.Refresh();
        }
        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a button whose Tag holds a RalColor counts; any other sender leaves the popup
            // open.
            if (sender is not Button { Tag: RalColor color })
            {
                return;
            }
            _result.TrySetResult(color);
            ClosePopup();
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The close button reports null, the same result as clicking away.
            _result.TrySetResult(null);
            ClosePopup();
        }
        private void Popup_PreviewMouseDownOutsideCapturedElement(object sender, MouseButtonEventArgs e)
        {
            _result.TrySetResult(null);
            ClosePopup();
        }
        private void Picker_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_popup == null || !_popup.IsOpen)
            {
                return;
            }
            // Capture moved to a descendant, such as the focused search box or a pressed color
            // button, so the picker stays open.
            if (Mouse.Captured is DependencyObject captured && IsAncestorOf(captured))
            {
                return;
            }
            // A child (such as the search box or a color button) released its own capture: take it
            // back for this control.
            if (Mouse.Captured == null && e.OriginalSource != this && Mouse.Capture(this, CaptureMode.SubTree))
            {
                return;
            }
            // Capture went outside the picker or could not be taken back, so the show ends with no
            // color.
            _result.TrySetResult(null);
            ClosePopup();
        }
        private void Popup_Closed(object sender, EventArgs e)
        {
            // Also covers closes this class did not start. If a color was already picked,
            // TrySetResult leaves it in place.
            _result.TrySetResult(null);
            ClearPopup();
        }
        private void ClosePopup()
        {
            // Only starts the close. Cleanup happens in Popup_Closed, which the popup raises, so
            // selection, dismissal and outside closes all go through the same teardown.
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }
        }
        private void ClearPopup()
        {
            // Releases capture only if this control still owns it, leaving capture that another
            // element took untouched.
            if (Mouse.Captured == this)
            {
                Mouse.Capture(null);
            }
            if (_popup == null)
            {
                return;
            }
            _popup.Closed -= Popup_Closed;
            // A WPF element can have only one logical parent. The shared control must be removed
            // from this popup before the next ShowAsync makes it the Child of a new one.
            _popup.Child = null;
            // A null popup marks the picker as closed, which the guards in ShowAsync and
            // Picker_LostMouseCapture read.
            _popup = null;
        }
    }
    /// <summary>
    /// Number is the bare digit string used both as the lookup key and as the search target.
    /// DisplayNumber adds the prefix, so "7016" is shown as "RAL7016".
    /// </summary>
    public sealed record RalColor(string Number, string Hex)
    {
        public string DisplayNumber => $"RAL{Number}";
    };
