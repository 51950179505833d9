/*
 * Runs a bound command when Enter is pressed in the attached element. It listens on the tunnelling
 * PreviewKeyDown event, so it sees the key before the element's own handling. With
 * AllowShiftEnterNewline true, the default, Shift+Enter is left for the element so it can insert a
 * line break.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace NorbeTo.Behaviours;

/// <summary>
/// Enter 键触发命令行为
/// 拦截 PreviewKeyDown 事件，当按下 Enter 时执行绑定的命令
/// </summary>
public sealed class EnterExecutesCommandBehavior : Behavior<UIElement>
{
  public static readonly DependencyProperty CommandProperty =
      DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(EnterExecutesCommandBehavior));

  public static readonly DependencyProperty CommandParameterProperty =
      DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(EnterExecutesCommandBehavior));

  /// <summary>
  /// 是否允许 Shift+Enter 换行（而不是触发命令）
  /// </summary>
  public static readonly DependencyProperty AllowShiftEnterNewlineProperty =
      DependencyProperty.Register(nameof(AllowShiftEnterNewline), typeof(bool), typeof(EnterExecutesCommandBehavior),
          new PropertyMetadata(true));

  /// <summary>
  /// 绑定的命令
  /// </summary>
  public ICommand? Command
  {
    get => (ICommand?)GetValue(CommandProperty);
    set => SetValue(CommandProperty, value);
  }

  /// <summary>
  /// 命令参数
  /// </summary>
  public object? CommandParameter
  {
    get => GetValue(CommandParameterProperty);
    set => SetValue(CommandParameterProperty, value);
  }

  /// <summary>
  /// 是否允许 Shift+Enter 换行
  /// </summary>
  public bool AllowShiftEnterNewline
  {
    get => (bool)GetValue(AllowShiftEnterNewlineProperty);
    set => SetValue(AllowShiftEnterNewlineProperty, value);
  }

  protected override void OnAttached()
  {
    base.OnAttached();
    if (AssociatedObject != null)
    {
      AssociatedObject.PreviewKeyDown += OnPreviewKeyDown;
    }
  }

  protected override void OnDetaching()
  {
    if (AssociatedObject != null)
    {
      AssociatedObject.PreviewKeyDown -= OnPreviewKeyDown;
    }
    base.OnDetaching();
  }

  /// <summary>
  /// Only Shift is tested, so Ctrl+Enter still runs the command. Without a command the key passes
  /// through untouched. With one, the key is marked handled even when CanExecute returns false, so
  /// Enter never reaches the element as a newline while a command is bound.
  /// </summary>
  private void OnPreviewKeyDown(object sender, KeyEventArgs e)
  {
    if (e.Key != Key.Return && e.Key != Key.Enter)
      return;

    // 如果允许 Shift+Enter 换行，且当前按下了 Shift 键，则不拦截
    if (AllowShiftEnterNewline && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
      return;

    var cmd = Command;
    if (cmd == null)
      return;

    var parameter = CommandParameter;
    if (cmd.CanExecute(parameter))
    {
      cmd.Execute(parameter);
    }

    // 标记为已处理，阻止换行
    e.Handled = true;
  }
}
