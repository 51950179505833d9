/*
 * Immutable record carrying a pressed key, its modifiers and event source.
 */
using System.Windows.Input;

namespace NorbeTo.UserControls.Painter.Input;

internal readonly record struct PainterKeyboardEvent(Key Key, ModifierKeys Modifiers, object? OriginalSource);
