/*
 * Keeps an outer ScrollViewer at its vertical offset when the attached TabControl switches tabs.
 * On a tab change it records the offset and blocks bring-into-view requests reaching the
 * TabControl. After the new content is laid out, it scrolls back and lifts the block.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace NorbeTo.Behaviours;

public class PreserveScrollOnTabChangeBehavior : Behavior<TabControl>
{
  private bool _suppressBringIntoView;
  private double _savedOffset;

  public static readonly DependencyProperty ScrollViewerProperty =
      DependencyProperty.Register(nameof(ScrollViewer), typeof(ScrollViewer),
          typeof(PreserveScrollOnTabChangeBehavior), new PropertyMetadata(null));

  public ScrollViewer ScrollViewer
  {
    get => (ScrollViewer)GetValue(ScrollViewerProperty);
    set => SetValue(ScrollViewerProperty, value);
  }

  protected override void OnAttached()
  {
    base.OnAttached();
    AssociatedObject.SelectionChanged += OnSelectionChanged;
    AssociatedObject.RequestBringIntoView += OnRequestBringIntoView;
  }

  protected override void OnDetaching()
  {
    AssociatedObject.SelectionChanged -= OnSelectionChanged;
    AssociatedObject.RequestBringIntoView -= OnRequestBringIntoView;
    base.OnDetaching();
  }

  /// <summary>
  /// SelectionChanged bubbles up from selectors inside the tab content, such as lists or combo
  /// boxes, and the Source check limits handling to the TabControl's own tab switches. The callback
  /// reads _savedOffset when it runs, so two switches before it runs both restore the later saved
  /// offset.
  /// </summary>
  private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (e.Source != sender) return;

    var sv = ScrollViewer;
    if (sv == null) return;

    _savedOffset = sv.VerticalOffset;
    _suppressBringIntoView = true;

    // 在 Loaded 优先级恢复偏移；期间抑制 BringIntoView
    AssociatedObject.Dispatcher.BeginInvoke(() =>
    {
      sv.ScrollToVerticalOffset(_savedOffset);
      _suppressBringIntoView = false;
    }, System.Windows.Threading.DispatcherPriority.Loaded);
  }

  /// <summary>
  /// Marking the request handled stops it at the TabControl, so ancestors such as the ScrollViewer
  /// don't scroll to the element that asked to be shown.
  /// </summary>
  private void OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
  {
    if (_suppressBringIntoView)
      e.Handled = true;
  }
}
