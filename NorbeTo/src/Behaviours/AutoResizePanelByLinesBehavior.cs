/*
 * Expands and collapses a panel, an input host and the input control's MaxHeight with eased height
 * animations, chosen by how many lines of text the input control holds. Enabling IsEnabled
 * attaches a per-control State, subscribes to Loaded, Unloaded, SizeChanged and a text-change
 * source, and queues a first UpdateNow on the dispatcher. Every trigger ends in UpdateNow, which
 * counts lines with GetLineCount, compares them with two thresholds, waits 300 ms, rechecks and
 * passes three target heights to AnimateTo. TargetPanel and TargetInputHost must both be set on
 * the input control, or no update changes anything.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace NorbeTo.Behaviours;

/// <summary>
/// All members are static; per-control data lives in the private State attached property, so one
/// set of handlers serves every control it is attached to.
/// </summary>
public static class AutoResizePanelByLinesBehavior
{
  public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
     "IsEnabled",
     typeof(bool),
     typeof(AutoResizePanelByLinesBehavior),
     new PropertyMetadata(false, OnIsEnabledChanged));

  public static readonly DependencyProperty TargetPanelProperty = DependencyProperty.RegisterAttached(
      "TargetPanel",
      typeof(FrameworkElement),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(null));

  public static readonly DependencyProperty TargetInputHostProperty = DependencyProperty.RegisterAttached(
      "TargetInputHost",
      typeof(FrameworkElement),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(null));

  /// <summary>
  /// The two thresholds leave a gap between them. With the defaults 4 and 3, reaching 4 lines
  /// expands, going back to 3 lines keeps it expanded, and only 2 or fewer lines collapse it, so
  /// editing near one boundary does not flip the layout back and forth.
  /// </summary>
  public static readonly DependencyProperty ExpandWhenLineCountAtLeastProperty = DependencyProperty.RegisterAttached(
      "ExpandWhenLineCountAtLeast",
      typeof(int),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(4));

  public static readonly DependencyProperty CollapseWhenLineCountBelowProperty = DependencyProperty.RegisterAttached(
      "CollapseWhenLineCountBelow",
      typeof(int),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(3));

  /// <summary>
  /// Heights come in collapsed/expanded pairs for three targets: panel Height, host Height and the
  /// input control's MaxHeight, with defaults 100/260, 52/160 and 120/220.
  /// </summary>
  public static readonly DependencyProperty CollapsedPanelHeightProperty = DependencyProperty.RegisterAttached(
      "CollapsedPanelHeight",
      typeof(double),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(100.0));

  public static readonly DependencyProperty ExpandedPanelHeightProperty = DependencyProperty.RegisterAttached(
      "ExpandedPanelHeight",
      typeof(double),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(260.0));

  public static readonly DependencyProperty CollapsedInputHostHeightProperty = DependencyProperty.RegisterAttached(
      "CollapsedInputHostHeight",
      typeof(double),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(52.0));

  public static readonly DependencyProperty ExpandedInputHostHeightProperty = DependencyProperty.RegisterAttached(
      "ExpandedInputHostHeight",
      typeof(double),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(160.0));

  public static readonly DependencyProperty CollapsedTextBoxMaxHeightProperty = DependencyProperty.RegisterAttached(
      "CollapsedTextBoxMaxHeight",
      typeof(double),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(120.0));

  public static readonly DependencyProperty ExpandedTextBoxMaxHeightProperty = DependencyProperty.RegisterAttached(
      "ExpandedTextBoxMaxHeight",
      typeof(double),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(220.0));

  public static readonly DependencyProperty AnimationDurationMsProperty = DependencyProperty.RegisterAttached(
      "AnimationDurationMs",
      typeof(int),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(220));

  /// <summary>
  /// 可选：启用 TextBox 的“换行后真实行数”统计（更准确，但更耗）。
  /// 默认 false，直接按 Text 的 '\n' 计数。
  /// </summary>
  public static readonly DependencyProperty CountWrappedLinesProperty = DependencyProperty.RegisterAttached(
      "CountWrappedLines",
      typeof(bool),
      typeof(AutoResizePanelByLinesBehavior),
      new PropertyMetadata(false));

  private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
     "State",
     typeof(State),
     typeof(AutoResizePanelByLinesBehavior),
     new PropertyMetadata(null));

  public static void SetIsEnabled(DependencyObject element, bool value)
  {
    element.SetValue(IsEnabledProperty, value);
  }

  public static bool GetIsEnabled(DependencyObject element)
  {
    return (bool)element.GetValue(IsEnabledProperty);
  }

  public static void SetTargetPanel(DependencyObject element, FrameworkElement value)
  {
    element.SetValue(TargetPanelProperty, value);
  }

  public static FrameworkElement GetTargetPanel(DependencyObject element)
  {
    return (FrameworkElement)element.GetValue(TargetPanelProperty);
  }

  public static void SetTargetInputHost(DependencyObject element, FrameworkElement value)
  {
    element.SetValue(TargetInputHostProperty, value);
  }

  public static FrameworkElement GetTargetInputHost(DependencyObject element)
  {
    return (FrameworkElement)element.GetValue(TargetInputHostProperty);
  }

  public static void SetExpandWhenLineCountAtLeast(DependencyObject element, int value)
  {
    element.SetValue(ExpandWhenLineCountAtLeastProperty, value);
  }

  public static int GetExpandWhenLineCountAtLeast(DependencyObject element)
  {
    return (int)element.GetValue(ExpandWhenLineCountAtLeastProperty);
  }

  public static void SetCollapseWhenLineCountBelow(DependencyObject element, int value)
  {
    element.SetValue(CollapseWhenLineCountBelowProperty, value);
  }

  public static int GetCollapseWhenLineCountBelow(DependencyObject element)
  {
    return (int)element.GetValue(CollapseWhenLineCountBelowProperty);
  }

  public static void SetCollapsedPanelHeight(DependencyObject element, double value)
  {
    element.SetValue(CollapsedPanelHeightProperty, value);
  }

  public static double GetCollapsedPanelHeight(DependencyObject element)
  {
    return (double)element.GetValue(CollapsedPanelHeightProperty);
  }

  public static void SetExpandedPanelHeight(DependencyObject element, double value)
  {
    element.SetValue(ExpandedPanelHeightProperty, value);
  }

  public static double GetExpandedPanelHeight(DependencyObject element)
  {
    return (double)element.GetValue(ExpandedPanelHeightProperty);
  }

  public static void SetCollapsedInputHostHeight(DependencyObject element, double value)
  {
    element.SetValue(CollapsedInputHostHeightProperty, value);
  }

  public static double GetCollapsedInputHostHeight(DependencyObject element)
  {
    return (double)element.GetValue(CollapsedInputHostHeightProperty);
  }

  public static void SetExpandedInputHostHeight(DependencyObject element, double value)
  {
    element.SetValue(ExpandedInputHostHeightProperty, value);
  }

  public static double GetExpandedInputHostHeight(DependencyObject element)
  {
    return (double)element.GetValue(ExpandedInputHostHeightProperty);
  }

  public static void SetCollapsedTextBoxMaxHeight(DependencyObject element, double value)
  {
    element.SetValue(CollapsedTextBoxMaxHeightProperty, value);
  }

  public static double GetCollapsedTextBoxMaxHeight(DependencyObject element)
  {
    return (double)element.GetValue(CollapsedTextBoxMaxHeightProperty);
  }

  public static void SetExpandedTextBoxMaxHeight(DependencyObject element, double value)
  {
    element.SetValue(ExpandedTextBoxMaxHeightProperty, value);
  }

  public static double GetExpandedTextBoxMaxHeight(DependencyObject element)
  {
    return (double)element.GetValue(ExpandedTextBoxMaxHeightProperty);
  }

  public static void SetAnimationDurationMs(DependencyObject element, int value)
  {
    element.SetValue(AnimationDurationMsProperty, value);
  }

  public static int GetAnimationDurationMs(DependencyObject element)
  {
    return (int)element.GetValue(AnimationDurationMsProperty);
  }

  public static void SetCountWrappedLines(DependencyObject element, bool value)
  {
    element.SetValue(CountWrappedLinesProperty, value);
  }

  public static bool GetCountWrappedLines(DependencyObject element)
  {
    return (bool)element.GetValue(CountWrappedLinesProperty);
  }

  private static void SetState(DependencyObject element, State? value)
  {
    element.SetValue(StateProperty, value);
  }

  private static State? GetState(DependencyObject element)
  {
    return (State?)element.GetValue(StateProperty);
  }

  /// <summary>
  /// Enabling takes the attached State or creates one. Disabling removes the handlers, detaches
  /// text tracking and clears State, so the next enable starts with IsExpanded false.
  /// </summary>
  private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if ((bool)e.NewValue)
    {
      var state = GetState(d) ?? new State();
      SetState(d, state);

      if (d is FrameworkElement fe)
      {
        fe.Loaded += OnLoaded;
        fe.Unloaded += OnUnloaded;
        fe.SizeChanged += OnSizeChanged;
      }

      AttachTextChange(d, state);

      if (d is DispatcherObject dispatcherObject)
      {
        // The first update is queued rather than run inline, so properties set after IsEnabled on
        // the same element, such as TargetPanel, are already in place when UpdateNow reads them.
        _ = dispatcherObject.Dispatcher.BeginInvoke(new Action(() =>
        {
          UpdateNow(d);
        }));
      }
      else
      {
        UpdateNow(d);
      }

      return;
    }

    if (d is FrameworkElement fe2)
    {
      fe2.Loaded -= OnLoaded;
      fe2.Unloaded -= OnUnloaded;
      fe2.SizeChanged -= OnSizeChanged;
    }

    // DetachTextChange reads the descriptor stored in State, so it must run before State is
    // cleared.
    DetachTextChange(d);
    SetState(d, null);
  }

  /// <summary>
  /// In wrapped-line mode a width change alters the line count, so a resize alone can cross a
  /// threshold.
  /// </summary>
  private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
  {
    if (sender is DependencyObject d)
    {
      UpdateNow(d);
    }
  }

  /// <summary>
  /// Detaching before attaching keeps exactly one text subscription, including on the first Loaded
  /// after enabling, when the handler is already attached.
  /// </summary>
  private static void OnLoaded(object sender, RoutedEventArgs e)
  {
    if (sender is not DependencyObject d) return;
    var state = GetState(d);
    if (state == null) return;

    DetachTextChange(d);
    AttachTextChange(d, state);
    UpdateNow(d);
  }

  /// <summary>
  /// Only text tracking is dropped; the lifecycle handlers and State stay, so a later Loaded
  /// restores tracking with the saved expansion state.
  /// </summary>
  private static void OnUnloaded(object sender, RoutedEventArgs e)
  {
    if (sender is DependencyObject d)
    {
      DetachTextChange(d);
    }
  }

  /// <summary>
  /// TextBoxBase controls use their TextChanged event. Other types are watched through a
  /// DependencyPropertyDescriptor for a dependency property named Text, kept in State so
  /// DetachTextChange can remove the same handler. If neither exists, text edits trigger nothing.
  /// </summary>
  private static void AttachTextChange(DependencyObject d, State state)
  {
    if (d is TextBoxBase tb)
    {
      tb.TextChanged += OnTextChanged;
      return;
    }

    var descriptor = DependencyPropertyDescriptor.FromName("Text", d.GetType(), d.GetType());
    if (descriptor != null)
    {
      state.TextDescriptor = descriptor;
      descriptor.AddValueChanged(d, OnTextValueChanged);
    }
  }

  private static void DetachTextChange(DependencyObject d)
  {
    if (d is TextBoxBase tb)
    {
      tb.TextChanged -= OnTextChanged;
      return;
    }

    var state = GetState(d);
    if (state?.TextDescriptor != null)
    {
      state.TextDescriptor.RemoveValueChanged(d, OnTextValueChanged);
      state.TextDescriptor = null;
    }
  }

  private static void OnTextChanged(object sender, TextChangedEventArgs e)
  {
    if (sender is DependencyObject d)
    {
      UpdateNow(d);
    }
  }

  private static void OnTextValueChanged(object? sender, EventArgs e)
  {
    if (sender is DependencyObject d)
    {
      UpdateNow(d);
    }
  }

  /// <summary>
  /// IsExpanded is set before the 300 ms wait, so calls during the wait see the new state and don't
  /// start a second transition in the same direction. After the wait, the method rechecks and drops
  /// the animation if the behavior was disabled or a later call flipped the state. Example: pasting
  /// 5 lines and then clearing to 1 line within 300 ms makes the expand continuation find
  /// IsExpanded false and return, so only the collapse animation runs.
  /// </summary>
  private static async void UpdateNow(DependencyObject inputControl)
  {
    if (!GetIsEnabled(inputControl)) return;

    var state = GetState(inputControl);
    if (state == null) return;

    var panel = GetTargetPanel(inputControl);
    var host = GetTargetInputHost(inputControl);
    if (panel == null || host == null) return;

    // The line count is never below 1. So an expandAt of 1 expands whenever the state is
    // collapsed, and a collapseBelow of 0 or 1 never collapses.
    var expandAt = Math.Max(1, GetExpandWhenLineCountAtLeast(inputControl));
    var collapseBelow = Math.Max(0, GetCollapseWhenLineCountBelow(inputControl));

    var lineCount = GetLineCount(inputControl);

    if (!state.IsExpanded && lineCount >= expandAt)
    {
      state.IsExpanded = true;
      await Task.Delay(300);

      if (!GetIsEnabled(inputControl) || !state.IsExpanded)
      {
        return;
      }


      AnimateTo(inputControl, panel, host,
          panelHeight: GetExpandedPanelHeight(inputControl),
          hostHeight: GetExpandedInputHostHeight(inputControl),
          inputMaxHeight: GetExpandedTextBoxMaxHeight(inputControl));
    }
    else if (state.IsExpanded && lineCount < collapseBelow)
    {
      state.IsExpanded = false;

      await Task.Delay(300);

      if (!GetIsEnabled(inputControl) || state.IsExpanded)
      {
        return;
      }

      AnimateTo(inputControl, panel, host,
          panelHeight: GetCollapsedPanelHeight(inputControl),
          hostHeight: GetCollapsedInputHostHeight(inputControl),
          inputMaxHeight: GetCollapsedTextBoxMaxHeight(inputControl));
    }
  }

  /// <summary>
  /// Returns at least 1. Wrapped mode applies only to a TextBox with CountWrappedLines set. It
  /// gives 1 before load or at zero width, otherwise LineCount, or when that isn't positive, the
  /// line index of the text end plus one. Any exception falls back to counting '\n': "a\nb\n" gives
  /// 3, empty text gives 1, and a CRLF pair counts once.
  /// </summary>
  private static int GetLineCount(DependencyObject inputControl)
  {
    if (GetCountWrappedLines(inputControl) && inputControl is TextBox tb)
    {
      try
      {
        if (!tb.IsLoaded || tb.ActualWidth <= 0)
        {
          return 1;
        }

        var lc = tb.LineCount;
        if (lc > 0) return lc;

        // 兜底：某些情况下 LineCount 不正确
        var idx = tb.GetLineIndexFromCharacterIndex(tb.Text?.Length ?? 0);
        return idx >= 0 ? idx + 1 : 1;
      }
      catch
      {
        // fallthrough
      }
    }

    var text = ReadText(inputControl);
    if (text.Length == 0) return 1;

    int count = 1;
    for (int i = 0; i < text.Length; i++)
    {
      if (text[i] == '\n') count++;
    }
    return count;
  }

  /// <summary>
  /// A TextBox is read directly. Other types are read through a public instance Text property
  /// declared as string. Anything else, including a null value, yields an empty string and so one
  /// line.
  /// </summary>
  private static string ReadText(DependencyObject inputControl)
  {
    if (inputControl is TextBox tb)
    {
      return tb.Text ?? string.Empty;
    }

    // 通过反射读取公开的 Text 属性（例如 Text="{Binding ...}"）
    var prop = inputControl.GetType().GetProperty("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
    if (prop != null && prop.PropertyType == typeof(string))
    {
      return (string?)prop.GetValue(inputControl) ?? string.Empty;
    }

    return string.Empty;
  }

  /// <summary>
  /// All three animations share one duration and one in-out cubic ease. Each element's ActualHeight
  /// is the start when its property holds no finite value. MaxHeight is animated only when the
  /// input control is a FrameworkElement.
  /// </summary>
  private static void AnimateTo(
      DependencyObject inputControl,
      FrameworkElement panel,
      FrameworkElement host,
      double panelHeight,
      double hostHeight,
      double inputMaxHeight)
  {
    var duration = TimeSpan.FromMilliseconds(Math.Max(1, GetAnimationDurationMs(inputControl)));
    var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };

    AnimateDouble(panel, FrameworkElement.HeightProperty, panelHeight, duration, ease, panel.ActualHeight);
    AnimateDouble(host, FrameworkElement.HeightProperty, hostHeight, duration, ease, host.ActualHeight);

    if (inputControl is FrameworkElement inputFrameworkElement)
    {
      AnimateDouble(inputFrameworkElement, FrameworkElement.MaxHeightProperty, inputMaxHeight, duration, ease, inputFrameworkElement.ActualHeight);
    }
  }

  /// <summary>
  /// The start is the property's current effective value when finite. An unset Height (NaN) or the
  /// default MaxHeight (infinity) falls back to fallbackFrom if it is positive, else to the target.
  /// Example: Height NaN, ActualHeight 100 and target 260 animate 100→260. With ActualHeight 0 the
  /// start becomes 260, the gap is 0, and 260 is set directly.
  /// </summary>
  private static void AnimateDouble(
      DependencyObject obj,
      DependencyProperty dp,
      double to,
      TimeSpan duration,
      IEasingFunction easing,
      double fallbackFrom)
  {
    double from;
    var current = obj.GetValue(dp);
    if (current is double d && !double.IsNaN(d) && !double.IsInfinity(d))
    {
      from = d;
    }
    else
    {
      from = fallbackFrom > 0 ? fallbackFrom : to;
    }

    if (Math.Abs(from - to) < 0.5)
    {
      obj.SetValue(dp, to);
      return;
    }

    // HoldEnd keeps the end value in effect after completion; GetValue then returns it as the
    // start of the next transition.
    var animation = new DoubleAnimation
    {
      From = from,
      To = to,
      Duration = new Duration(duration),
      EasingFunction = easing,
      FillBehavior = FillBehavior.HoldEnd
    };

    // SnapshotAndReplace replaces any animation already running on the property. Objects that are
    // neither UIElement nor Animatable just receive the target value.
    if (obj is UIElement ui)
    {
      ui.BeginAnimation(dp, animation, HandoffBehavior.SnapshotAndReplace);
    }
    else if (obj is Animatable a)
    {
      a.BeginAnimation(dp, animation, HandoffBehavior.SnapshotAndReplace);
    }
    else
    {
      obj.SetValue(dp, to);
    }
  }

  /// <summary>
  /// IsExpanded is the state chosen by the latest UpdateNow and is set before its animation starts.
  /// TextDescriptor remembers the descriptor that AttachTextChange subscribed to.
  /// </summary>
  private sealed class State
  {
    public bool IsExpanded;
    public DependencyPropertyDescriptor? TextDescriptor;
    public System.Windows.Threading.DispatcherTimer? DebounceTimer;
    public DependencyObject? DebounceTarget;
    public double LastWidth;
  }
}
