/*
 * Copies an element's width into a writable public PanelWidth property on its DataContext whenever
 * the element's size changes. The property is found by reflection, so any data context type can
 * take part. Setting NotifyWidthChanged true subscribes to SizeChanged, and setting it false
 * unsubscribes.
 */
using System.Windows;

namespace NorbeTo.Behaviours;

/// <summary>
/// 面板宽度行为
/// 用于将面板宽度变化同步到 DataContext 的 PanelWidth 属性
/// </summary>
public static class PanelWidthBehavior
{
  public static readonly DependencyProperty NotifyWidthChangedProperty =
      DependencyProperty.RegisterAttached("NotifyWidthChanged", typeof(bool),
          typeof(PanelWidthBehavior), new PropertyMetadata(false, OnNotifyWidthChangedChanged));

  public static bool GetNotifyWidthChanged(FrameworkElement element)
  {
    return (bool)element.GetValue(NotifyWidthChangedProperty);
  }

  public static void SetNotifyWidthChanged(FrameworkElement element, bool value)
  {
    element.SetValue(NotifyWidthChangedProperty, value);
  }

  private static void OnNotifyWidthChangedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d is FrameworkElement element)
    {
      if ((bool)e.NewValue)
      {
        element.SizeChanged += Element_SizeChanged;
      }
      else
      {
        element.SizeChanged -= Element_SizeChanged;
      }
    }
  }

  /// <summary>
  /// The width is truncated to int, so 320.8 becomes 320, and the property must accept an int. A
  /// null DataContext, or one without a writable PanelWidth, is skipped.
  /// </summary>
  private static void Element_SizeChanged(object sender, SizeChangedEventArgs e)
  {
    if (sender is FrameworkElement element && element.DataContext is not null)
    {
      // 尝试通过反射设置 PanelWidth 属性
      if (element.DataContext is object dataContext)
      {
        var property = dataContext.GetType().GetProperty("PanelWidth");
        if (property != null && property.CanWrite)
        {
          property.SetValue(dataContext, (int)e.NewSize.Width);
        }
      }
    }
  }
}
