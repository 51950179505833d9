/*
 * Turns a Border into a drop target for files. While a drag carrying at least one supported path
 * is over it, the border is highlighted and a copy effect is offered. On drop, the first supported
 * path goes to Command. Supported means an input image or video extension as judged by
 * FileExtensions, or ".vm" in any letter case. The brush and thickness captured in OnAttached are
 * put back on leave and on every drop, replacing any border changes made after attaching.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorbeTo.Core.Utils;
using Microsoft.Xaml.Behaviors;

namespace NorbeTo.Behaviours;

public class DropFileBehavior : Behavior<Border>
{
  public static readonly DependencyProperty CommandProperty =
    DependencyProperty.Register("Command", typeof(ICommand), typeof(DropFileBehavior));

  public ICommand? Command
  {
    get => (ICommand?)GetValue(CommandProperty);
    set => SetValue(CommandProperty, value);
  }

  private Brush? originalBorderBrush;
  private Thickness originalBorderThickness;

  protected override void OnAttached()
  {
    base.OnAttached();
    if (AssociatedObject != null)
    {
      originalBorderBrush = AssociatedObject.BorderBrush;
      originalBorderThickness = AssociatedObject.BorderThickness;

      AssociatedObject.DragEnter += OnDragEnter;
      AssociatedObject.DragOver += OnDragOver;
      AssociatedObject.DragLeave += OnDragLeave;
      AssociatedObject.Drop += OnDrop;
    }
  }

  protected override void OnDetaching()
  {
    if (AssociatedObject != null)
    {
      AssociatedObject.DragEnter -= OnDragEnter;
      AssociatedObject.DragOver -= OnDragOver;
      AssociatedObject.DragLeave -= OnDragLeave;
      AssociatedObject.Drop -= OnDrop;
    }
    base.OnDetaching();
  }

  /// <summary>
  /// Only a valid drag changes the border; an invalid one keeps the original look and shows the
  /// no-drop effect.
  /// </summary>
  private void OnDragEnter(object sender, DragEventArgs e)
  {
    if (IsValidDrop(e))
    {
      AssociatedObject!.BorderBrush = new SolidColorBrush(Colors.LightBlue);
      AssociatedObject!.BorderThickness = new Thickness(2);
      e.Effects = DragDropEffects.Copy;
    }
    else
    {
      e.Effects = DragDropEffects.None;
    }
    e.Handled = true;
  }

  private void OnDragOver(object sender, DragEventArgs e)
  {
    e.Effects = IsValidDrop(e) ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = true;
  }

  private void OnDragLeave(object sender, DragEventArgs e)
  {
    RestoreOriginalBorder();
    e.Handled = true;
  }

  /// <summary>
  /// Restoring first clears the highlight even when the drop is rejected or the command is missing
  /// or refuses. Example: dropping "notes.txt" and "clip.vm" executes the command with the
  /// "clip.vm" path only.
  /// </summary>
  private void OnDrop(object sender, DragEventArgs e)
  {
    RestoreOriginalBorder();

    if (IsValidDrop(e))
    {
      var files = (string[])e.Data.GetData(DataFormats.FileDrop);

      // 只处理第一个支持的文件
      var @file = files.FirstOrDefault(file => IsAllowedFile(file));
      if (@file != null && Command != null && Command.CanExecute(@file))
      {
        Command.Execute(@file);
      }
    }
    e.Handled = true;
  }

  private bool IsValidDrop(DragEventArgs e)
  {
    if (!e.Data.GetDataPresent(DataFormats.FileDrop))
      return false;

    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
    return files.Any(IsAllowedFile);
  }

  /// <summary>
  /// Path.GetExtension includes the leading dot and returns an empty string for names without one,
  /// which matches none of the checks.
  /// </summary>
  private bool IsAllowedFile(string filePath)
  {
    var extension = System.IO.Path.GetExtension(filePath);
    return FileExtensions.IsSupportedInputImageExtension(extension)
      || FileExtensions.IsSupportedInputVideoExtension(extension)
      || extension.Equals(".vm", StringComparison.OrdinalIgnoreCase);
  }

  private void RestoreOriginalBorder()
  {
    AssociatedObject!.BorderBrush = originalBorderBrush;
    AssociatedObject!.BorderThickness = originalBorderThickness;
  }
}
